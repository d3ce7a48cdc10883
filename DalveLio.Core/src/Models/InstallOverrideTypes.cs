namespace DalveLio.Core.Models
{
	/// <summary>
	/// Which installed modules an install overrides when their version equals the target's.
	/// </summary>
	public enum InstallOverrideTypes
	{
		None,
		Force,
		PrimaryModule,
		All,
	}
}
