/*
 * A small window that offers a one-click install, or in silent mode installs as soon as the form
 * loads. Installing writes the version constant under the machine-wide settings key, logs it and
 * closes the form. SleepAndExit is a static exit path: it logs the reason, can report it as an
 * install event, waits a second and ends the process with the given code.
 */
using BrilaLix.hyperDroid.Common;
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BrilaLix.hyperDroid.Installer
{
    class InstallerUi : Form
    {
        private const string sVersion = "2.2.21.6212";

        public InstallerUi(bool silent, string appName, string installName)
        {
            Text = "BrilaLix Installer";
            ClientSize = new Size(360, 110);
            Label label = new Label();
            label.Text = "Install " + installName + " with " + appName;
            label.Location = new Point(12, 12);
            label.AutoSize = true;
            Button installButton = new Button();
            installButton.Text = "Install";
            installButton.Location = new Point(12, 60);
            installButton.Click += delegate { Install(); };
            Controls.Add(label);
            Controls.Add(installButton);
            if (silent)
            {
                // Hooking Load instead of calling Install directly defers it until the form is
                // running, so Close ends the message loop and Application.Run returns.
                Load += delegate { Install(); };
            }
        }

        private void Install()
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(Strings.RegBasePath);
            key.SetValue("Version", sVersion);
            key.Close();
            Logger.Info("Installed version {0}", sVersion);
            Close();
        }

        public static void SleepAndExit(int exitCode, bool sendEvent, string reason)
        {
            Logger.Info("Exiting with code {0}. Reason: {1}", exitCode, reason);
            if (sendEvent)
            {
                // A failed event send is logged and swallowed, so the pause and the exit still
                // happen.
                try
                {
                    Utils.SendInstallEvent("ti-install", reason, Installer.sIsNewGuid);
                }
                catch (Exception e)
                {
                    Logger.Error("Could not send ti-install event. Error: {0}", e.ToString());
                }
            }
            // Gives the log and the event time to go out before the process ends.
            Thread.Sleep(1000);
            Environment.Exit(exitCode);
        }
    }
}
