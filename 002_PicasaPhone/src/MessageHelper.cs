/*
 * Shows a one-button "ok" message box asynchronously through the XNA Guide and runs an optional
 * callback once the user dismisses it. The two-argument overload passes a null callback, which the
 * result handler skips.
 */
using System;
using Microsoft.Xna.Framework.GamerServices;

namespace PicasaPhone
{
    internal static class MessageHelper
    {
        public static void ShowMessageBox(string caption, string message)
        {
            ShowMessageBox(caption, message, null);
        }

        public static void ShowMessageBox(string caption, string message, Action completed)
        {
            // Default button index 0 selects the only button, and the state argument is null
            // because the lambda captures completed directly.
            Guide.BeginShowMessageBox(caption, message, new[] { "ok" },
                                      0, MessageBoxIcon.None, res =>
                                                                  {
                                                                      if (completed != null)
                                                                          completed();
                                                                  }, null);
        }
    }
}
