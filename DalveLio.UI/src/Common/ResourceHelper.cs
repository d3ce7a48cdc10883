/*
 * Declares an empty internal class with no members or state.
 */
using System.Windows;

namespace DalveLio.UI.Common;

internal class ResourceHelper
{
}
