namespace DalveLio.Core.Models
{
	/// <summary>
	/// New and Beta are the same values as NEW and BETA under the names the window uses.
	/// </summary>
	public enum IxtelinAppLocalTag
	{
		None,
		NEW,
		BETA,
		New = NEW,
		Beta = BETA,
	}
}
