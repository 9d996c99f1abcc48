#region Namespaces Directives
using System.Windows;

#endregion Namespaces Directives

namespace Autodesk.Civil.Brirono
{
}
