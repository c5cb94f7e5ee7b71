// Stand-in for phone namespaces the app's files import but whose members nothing calls: System.Windows.Ink, System.Windows.Resources, Microsoft.Phone, Microsoft.Phone.Info (phone platform stand-in).
namespace System.Windows.Ink
{
    public sealed class Stroke
    {
    }
}

namespace System.Windows.Resources
{
    public sealed class StreamResourceInfo
    {
    }
}

namespace Microsoft.Phone
{
    public static class PictureDecoder
    {
    }
}

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
    }
}
