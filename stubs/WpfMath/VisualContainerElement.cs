// Stand-in for the WpfMath library (not served by a registry): only the element the vali editor's XAML names.
// It is a plain FrameworkElement; the formula itself is rendered by the formula picture service.
using System.Windows;

namespace WpfMath.Controls
{
    public class VisualContainerElement : FrameworkElement
    {
    }
}
