using System.Runtime;
using System.Windows;

namespace DalveLio.Bootstrapper
{
}
