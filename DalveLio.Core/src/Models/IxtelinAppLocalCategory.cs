using System;

namespace DalveLio.Core.Models
{
	/// <summary>
	/// Category codes as the manifest sends them; an app's categories combine into one value.
	/// </summary>
	[Flags]
	public enum IxtelinAppLocalCategory
	{
		None = 0,
		FOR_GAMERS = 1,
	}
}
