/*
 * Provides one shared Point at (0, 0) named NullGeoLocaiton.
 */
using System.Windows;

namespace Google.DataAPI.Photo
{
    public static class  Values
    {
        public readonly static Point NullGeoLocaiton = new Point(0.0d, 0.0d);
    }
}
