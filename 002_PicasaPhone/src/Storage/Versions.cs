/*
 * Holds the known storage format version strings and orders two of them by parsing each as a
 * double, returning -1, 0 or 1.
 */
using System.Windows;

namespace PicasaPhone.Storage
{
    static class Versions
    {
        public const string Version10 = "1.0";
        public const string Version12 = "1.2";
        public const string Version15 = "1.5";
        public const string Version16 = "1.6";

        public static int Compare(string version1, string version2)
        {
            // Example: Compare(Version12, Version15) parses 1.2 and 1.5 and returns -1.
            double ver1 = double.Parse(version1);
            double ver2 = double.Parse(version2);

            if (ver1 == ver2)
            {
                return 0;
            }
            else if (ver1 < ver2)
            {
                return -1;
            }
            return 1;
        }
    }
}
