/*
 * Runs the installer's startup. It sets up logging and crash handlers, allows only one running
 * instance through a named lock, and stops if the machine registry key records an equal or newer
 * version. It then stores a per-user GUID and shows the setup window. Main runs these steps in a
 * fixed order, and CreateUserGuid must finish before the background thread starts, because that
 * thread reports sIsNewGuid. The first command-line argument goes to InstallerUi as the install
 * name.
 */
using BrilaLix.hyperDroid.Common;
using BrilaLix.hyperDroid.Common.Interop;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;

namespace BrilaLix.hyperDroid.Installer
{
    class Installer : Form
    {
        public static bool sSilentInstall = false;
        /// <summary>
        /// Set to "true" or "false" as text by CreateUserGuid. It stays null if GUID creation
        /// throws, and the install event sends it unchanged.
        /// </summary>
        public static string sIsNewGuid = null;
        /// <summary>
        /// Kept in a static field so the lock handed back by Utils.IsAlreadyRunning stays
        /// referenced for the whole run of the process.
        /// </summary>
        public static Mutex sInstallerLock;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetProcessDPIAware();

        [STAThread]
        static void Main(string[] args)
        {
            // Raises how many connections the process may open at once to one host, so parallel
            // requests are not queued behind each other.
            ServicePointManager.DefaultConnectionLimit = 10;

            ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;

            // Runs first so the single-instance and version checks below can already write to the
            // log.
            Init();

            if (Utils.IsAlreadyRunning(Strings.InstallerLockName, out sInstallerLock))
            {
                Logger.Info(Process.GetCurrentProcess().ProcessName + " already running");
                Environment.Exit(0);
            }

            AbortIfAlreadyInstalled();

            CreateUserGuid();

            // The event is sent on a background thread so the window does not wait for the
            // network, and an unfinished send does not keep the process alive.
            ThreadStart ts = delegate
            {
                try
                {
                    Utils.SendInstallEvent("ti-install", "started", sIsNewGuid);
                }
                catch (Exception e)
                {
                    Logger.Error("Could not send ti-install event. Error: {0}", e.ToString());
                }
            };
            new Thread(ts) { IsBackground = true }.Start();

            // XP lacks this user32 export, so the call is skipped there.
            if (!Utils.IsOSWinXP())
            {
                SetProcessDPIAware();
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string appName = "gamemanager";
            string installName = args[0];
            InstallerUi installerUi = new InstallerUi(sSilentInstall, appName, installName);
            Application.Run(installerUi);
        }
                
        /// <summary>
        /// Accepts a server certificate only when chain, name and availability checks all passed.
        /// </summary>
        private static bool ValidateRemoteCertificate(
        object sender,
        X509Certificate cert,
        X509Chain chain,
        SslPolicyErrors policyErrors)
        {
            return policyErrors == SslPolicyErrors.None;
        }

        private static void AbortIfAlreadyInstalled()
        {
            try
            {
                // A missing key means no earlier install, so setup continues.
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Strings.RegBasePath);
                if (key == null)
                    return;

                // A missing or empty Version value skips the comparison entirely.
                string currentVersion = (string)key.GetValue("Version", "");
                key.Close();
                if (!String.IsNullOrEmpty(currentVersion))
                {
                    //strip anything after the last '.' Example: 1.2.117.0.4959 -> 1.2.117.0
                    string newVersion = "2.2.21.6212";
                    // Both versions drop their last segment, and gain ".0" when fewer than four
                    // parts are left, so "2.2.21.6212" compares as 2.2.21.0. A stored value with
                    // no '.' makes LastIndexOf return -1, Substring throws, and the catch below
                    // lets setup continue.
                    string currentVersionCmp = currentVersion.Substring(0, currentVersion.LastIndexOf('.'));
                    if (currentVersionCmp.Split('.').Length < 4)
                        currentVersionCmp += ".0";
                    string newVersionCmp = newVersion.Substring(0, newVersion.LastIndexOf('.')) + ".0";
                    Version currentVersionRef = new Version(currentVersionCmp);
                    Version newVersionRef = new Version(newVersionCmp);

                    Logger.Info("Installed Version: {0}, new version: {1}", currentVersion, newVersion);
                    if (newVersionRef <= currentVersionRef)
                    {
                        Logger.Info("IMP: version: {0} is already installed. Starting GameManager installation...", currentVersion);
                        MessageBox.Show("BrilaLix is already installed on this machine.", "BrilaLix is already installed.",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        Environment.Exit(0);
                    }
                    else if (newVersionRef.Major == currentVersionRef.Major && currentVersionRef.Major == 0 && currentVersionRef.Minor == 7)
                    {
                        Logger.Info("Gingerbread is installed. Will not upgrade");
                        MessageBox.Show(Strings.UpgradeNotSupported, "BrilaLix Installer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to check for version. err: " + e.ToString());
            }
        }

        private static void Init()
        {
            Logger.InitLog("Installer", null);

            Logger.Info("CLR version {0}", Environment.Version);
            Logger.Info("IsAdministrator: {0}", User.IsAdministrator());

            Application.ThreadException += delegate(object obj, ThreadExceptionEventArgs evt)
            {
                Logger.Error("Unhandled Thread Exception:");
                Logger.Error(evt.Exception.ToString());
                MessageBox.Show("Failed to install BrilaLix. error: " + evt.Exception.Message);
                InstallerUi.SleepAndExit(1, true, "Unhandled Exception");
            };

            // Sends UI-thread exceptions to the ThreadException handler above. It must be called
            // before any window is created, which holds because Application.Run comes later.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // Covers exceptions on threads other than the UI thread, such as the event sender.
            AppDomain.CurrentDomain.UnhandledException += delegate(object obj, UnhandledExceptionEventArgs evt)
            {
                Logger.Error("Unhandled Application Exception:");
                Logger.Error(evt.ExceptionObject.ToString());
                MessageBox.Show("Failed to install BrilaLix. error: " + ((Exception)evt.ExceptionObject).Message);
                InstallerUi.SleepAndExit(1, true, "Unhandled Exception");
            };
        }

        private static void CreateUserGuid()
        {
            try
            {
                string guidResult = Utils.GetUserGUID();
                bool validGuid = true;
                try
                {
                    // Only checks the format. A null value also throws here, so it is treated as
                    // invalid too.
                    new Guid(guidResult);
                }
                catch (Exception e)
                {
                    Logger.Error("Previous guid is invalid. guidResult : " + e.ToString());
                    validGuid = false;
                }

                if (string.IsNullOrEmpty(guidResult) || !validGuid)
                {
                    Logger.Info("Creating new USER_GUID");
                    Guid guid;
                    try
                    {
                        // A GLOBAL UUID is preferred. If only a machine-local one can be made, a
                        // random Guid is used instead.
                        guid = UUID.GenerateUUID(UUID.UUIDTYPE.GLOBAL);
                        Logger.Info("Using UUID.GenerateUUID()");
                    }
                    catch (UUID.EUUIDLocalOnly)
                    {
                        guid = Guid.NewGuid();
                        Logger.Info("Using Guid.NewGuid()");
                    }
                    catch (UUID.EUUID ex)
                    {
                        Logger.Info(ex.ToString());
                        // Any other UUID failure leaves this method through the outer catch, so no
                        // USER_GUID is written and sIsNewGuid stays null.
                        throw ex;
                    }

                    guidResult = guid.ToString();
                    Logger.Info("Created USER_GUID " + guid.ToString());
                    sIsNewGuid = "true";
                }
                else
                {
                    sIsNewGuid = "false";
                }

                Logger.Info("sIsNewGuid: " + sIsNewGuid);

                // Written on every run, even when the existing GUID was valid. CreateSubKey also
                // creates the key on a first install.
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Strings.RegBasePath);
                key.SetValue("USER_GUID", guidResult);
                key.Close();
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
            }
        }
    }
}
