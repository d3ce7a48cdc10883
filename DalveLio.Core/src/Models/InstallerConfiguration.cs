namespace DalveLio.Core.Models
{
	/// <summary>
	/// Where the catalogue comes from. Read from an endpoint config file as XML, e.g.
	/// &lt;InstallerConfiguration&gt;&lt;DiscoveryEndpointName&gt;prod&lt;/DiscoveryEndpointName&gt;...
	/// </summary>
	public class InstallerConfiguration
	{
		public string DiscoveryServerRoot { get; set; } = string.Empty;

		public string ManifestServerRoot { get; set; } = string.Empty;

		public string DiscoveryEndpointName { get; set; } = string.Empty;

		public string DiscoveryEndpointHash { get; set; } = string.Empty;
	}
}
