// The XAML names the phone SDK's build step stand-in and the stand-in's runtime loader share (compiled into both).
namespace XamlBuild
{
    using System;

    internal static class XamlNames
    {
        internal const string PresentationNs = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        internal const string XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";
        private const string ClrPrefix = "clr-namespace:";

        private static readonly string[] PresentationNamespaces =
        {
            "System.Windows", "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows.Media",
            "System.Windows.Media.Animation", "System.Windows.Media.Imaging", "System.Windows.Shapes", "System.Windows.Input",
            "System.Windows.Data", "System.Windows.Navigation",
        };

        /// <summary>The CLR namespaces a XAML namespace stands for: the presentation ones, a clr-namespace's own, or none.</summary>
        internal static string[] ClrNamespaces(string xamlNamespace)
        {
            if (xamlNamespace == PresentationNs)
            {
                return PresentationNamespaces;
            }

            return xamlNamespace.StartsWith(ClrPrefix, StringComparison.Ordinal)
                ? new[] { xamlNamespace.Substring(ClrPrefix.Length).Split(';')[0] }
                : new string[0];
        }
    }
}
