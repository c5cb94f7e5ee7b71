using System;
using System.Windows;

namespace PicasaPhone
{
    public class CropRegion
    {
        private double workspaceWidth, workspaceHeight;
        private Rect workspaceCropRect;

        public CropRegion(double actualWidth, double actualHeight, Rect cropRect)
        {
            workspaceWidth = actualWidth;
            workspaceHeight = actualHeight;
            workspaceCropRect = cropRect;
        }

        /// <summary>
        /// Tranforms the workspace coordinates of the crop rect to 
        /// account for an image bitmap of width/height pixels that 
        /// has been resized to fit within the workspace.
        /// </summary>
        /// <returns></returns>
        public Rect GetCropRect(int pixelWidth, int pixelHeight)
        {
            // A zero workspace size gives a ratio of 0, which collapses that axis to 0 instead of
            // dividing by zero.
            double ratioWidth = workspaceWidth == 0 ? 0 : pixelWidth / workspaceWidth;
            double ratioHeight = workspaceHeight == 0 ? 0 : pixelHeight / workspaceHeight;

            Rect imageCropRect = workspaceCropRect;
            // Position is truncated but size is rounded. For example, with a 480 workspace and a
            // 1200-pixel image the ratio is 2.5, so X 10.3 becomes 25 and width 100.3 becomes 251.
            imageCropRect.X = (int)(imageCropRect.X * ratioWidth);
            imageCropRect.Y = (int)(imageCropRect.Y * ratioHeight);
            imageCropRect.Width = (int)Math.Round(imageCropRect.Width * ratioWidth);
            imageCropRect.Height = (int)Math.Round(imageCropRect.Height * ratioHeight);

            return imageCropRect;
        }
    }
}
