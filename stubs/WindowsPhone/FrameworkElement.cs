// Stand-in for Silverlight's element base classes (phone platform stand-in).
namespace System.Windows
{
    public partial class UIElement : DependencyObject
    {
    }

    public partial class FrameworkElement : UIElement
    {
        public string Name { get; set; }
    }

    public partial class Application
    {
    }
}

namespace System.Windows.Controls
{
    public partial class Control : FrameworkElement
    {
    }
}
