/*
 * Handles the licence check and purchase flow for the trial edition. IsTrial asks one shared
 * LicenseInformation created in the static constructor. Buy opens the marketplace detail page.
 * Buy(msg) first shows a two-button message box and opens that page only when the first button is
 * chosen.
 */
using System;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework.GamerServices;
using System.Windows.Threading;
using System.Windows;
using Microsoft.Phone.Marketplace;

namespace PicasaPhone
{
    /// <summary>
    /// Helper class for trial/demo version
    /// </summary>
    static internal class TrialHelper
    {
        static LicenseInformation licenseInfo;
        static TrialHelper()
        {
            licenseInfo = new Microsoft.Phone.Marketplace.LicenseInformation();
        }

        public static void Buy()
        {
            MarketplaceDetailTask task = new MarketplaceDetailTask();
            task.Show();
        }

        public static void Buy(string msg)
        {
            // Captured on the calling thread, so the message box callback can post the marketplace
            // task back through it.
            Dispatcher uiDispatcher = Application.Current.RootVisual.Dispatcher;
            Guide.BeginShowMessageBox("Trial Version",
                      msg,
                      new string[] { "buy", "not now" },
                      1,
                      MessageBoxIcon.None,
                      delegate(IAsyncResult s)
                      {
                          int? result = Guide.EndShowMessageBox(s);
                          // Only index 0 ("buy") acts; "not now" or a null result (box dismissed)
                          // does nothing.
                          switch (result)
                          {
                              case 0: // Buy
                                  uiDispatcher.BeginInvoke(() => Buy());
                                  break;
                          }
                      }, null);
        }

        public static bool IsTrial()
        {
            return licenseInfo.IsTrial();
        }
    }
}
