namespace DalveLio.Core.Models
{
	/// <summary>
	/// Price codes as the manifest sends them.
	/// </summary>
	public enum IxtelinAppLocalPriceType
	{
	}
}
