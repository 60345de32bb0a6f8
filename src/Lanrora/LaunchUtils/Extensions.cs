/*
 * Warns the user when no installed client can open some or all of the requested client types, and
 * can send them to a download page. WarnNoClient keeps a shared list so the same warning is not
 * shown twice at once, then calls _WarnNoClient to show it. _WarnNoClient picks the message. When
 * both a download prefix and the client types are known, it asks OK/Cancel instead, and on OK
 * calls DownloadClient. DownloadClient turns the type list into a single dash-joined token and
 * opens the configured browser on the prefix plus that token.
 */
using Lanrora.Logger;
using Lanrora.Resources;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace Lanrora.LaunchUtils
{
    public static class Extensions
    {
        #region Constants

        public const string Android = "application/android";
        public const string iOS = "application/ios";
        public const string RadeOffline = "radeOffline";
        public const string RadeOnline = "radeOnline";

        #endregion

        /// <summary>
        /// Client-type strings whose warning is on screen right now; read and changed only while
        /// locked on the list itself.
        /// </summary>
        private static IList<String> showing = new List<String>();
        public static void WarnNoClient(bool onlySome, string clientTypes)
        {
            lock (showing)
            {
                // The match is by exact string, so "a,b" and "b,a" are treated as different
                // warnings.
                if (showing.Contains(clientTypes))
                {
                    // already showing one, don't do it again
                    return;
                }
                showing.Add(clientTypes);
            }
            // The finally removes the entry even if the message box throws, so a later call can
            // warn again.
            try
            {
                _WarnNoClient(onlySome, clientTypes);
            }
            finally
            {
                lock (showing)
                {
                    showing.Remove(clientTypes);
                }
            }
        }

        public static void DownloadClient(string clientTypes)
        {
            try
            {
                // Example: " radeOnline, application/ios; " is trimmed of outer spaces and
                // separators to "radeOnline, application/ios", commas become dashes, and spaces
                // are dropped, giving "radeOnline-application/ios". A null input throws here and
                // is caught and traced below.
                clientTypes = clientTypes.Trim(new[] { ' ', ',', ';', '|' }).Replace(',', '-').Replace('|', '-').Replace(';', '-').Replace(" ", "");
                // Failures to start the browser are traced and not rethrown, so callers never see
                // them.
                Process.Start(Config.WebBrowser, Config.ExtensionDownloadWebSitePrefix + Uri.EscapeUriString(clientTypes));
            }
            catch (Exception ex)
            {
                Tracer.Install.Error(ex, "Error launching web browser");
            }
        }

        private static void _WarnNoClient(bool onlySome, string clientTypes)
        {
            // Without a prefix or known types there is nothing to download, so only an
            // informational OK box is shown.
            if (Config.ExtensionDownloadWebSitePrefix == null || clientTypes == null)
            {
                String errorMessage;
                // When only some items lack a client, the generic message is used and the types
                // are not examined.
                if (onlySome)
                {
                    errorMessage = CommonResource.NoSuitableClientForSome;
                }
                else
                {
                    errorMessage = CommonResource.NoSuitableClient;
                    if (clientTypes != null)
                    {
                        // The list is split on commas only and entries are not trimmed, so "
                        // application/ios" does not match. A mobile type ends the loop. A Rade
                        // type sets the plugin message but the loop goes on, so in
                        // "radeOnline,application/android" the mobile message wins.
                        foreach (string clientType in clientTypes.Split(','))
                        {
                            if (string.Equals(clientType, Android) || string.Equals(clientType, iOS))
                            {
                                errorMessage = CommonResource.CannotRunMobileApps;
                                break;
                            }
                            else if (string.Equals(clientType, RadeOffline) || string.Equals(clientType, RadeOnline))
                            {
                                errorMessage = string.Format(CommonResource.RadePluginNeeded, BrandingHelper.BrandingHelper.BrandName);
                            }
                        }
                    }
                }
                CustomMessageBox.MessageBoxProvider.Show(errorMessage, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // Only OK opens the download page; Cancel or closing the box does nothing more.
                if (CustomMessageBox.MessageBoxProvider.Show(onlySome ? CommonResource.NoSuitableClientForSomeGoGet : CommonResource.NoSuitableClientGoGet, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                {
                    DownloadClient(clientTypes);
                }
            }
        }
    }
}
