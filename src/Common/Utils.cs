/*
 * Static helpers for the installer: a named-mutex check for a second running instance, a Windows
 * version test, a read of the per-user guid and an install-event post. SendInstallEvent reads the
 * guid at send time, so it reports whatever the current user's key holds then.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Net;
using System.Threading;
using Microsoft.Win32;

namespace BrilaLix.hyperDroid.Common
{
    public static class Utils
    {
        public static bool IsAlreadyRunning(string name, out Mutex mutex)
        {
            bool createdNew;
            // Initial ownership is requested; createdNew is false when the named mutex already
            // existed, so true means another holder. The caller keeps the mutex to hold the lock.
            mutex = new Mutex(true, name, out createdNew);
            return !createdNew;
        }

        public static bool IsOSWinXP()
        {
            OperatingSystem os = Environment.OSVersion;
            // Version 5.1 or 5.2 on an NT platform covers XP and the Server 2003 family.
            return os.Platform == PlatformID.Win32NT && os.Version.Major == 5
                && (os.Version.Minor == 1 || os.Version.Minor == 2);
        }

        public static string GetUserGUID()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Strings.RegBasePath))
            {
                // Returns null when the subkey is missing; the cast assumes the value is stored as
                // a string.
                return key == null ? null : (string)key.GetValue("USER_GUID");
            }
        }

        public static void SendInstallEvent(string eventName, string status, string isNewGuid)
        {
            NameValueCollection fields = new NameValueCollection();
            fields.Add("event", eventName);
            fields.Add("status", status);
            fields.Add("guid", GetUserGUID());
            fields.Add("is_new_guid", isNewGuid);
            using (WebClient client = new WebClient())
            {
                // WebClient.UploadValues posts the fields as a form-encoded body to the URL named
                // by the InstallEventUrl app setting.
                client.UploadValues(ConfigurationManager.AppSettings["InstallEventUrl"], fields);
            }
        }
    }
}
