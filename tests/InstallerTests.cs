/*
 * xUnit tests for the installer and its helpers. Each test instance initialises the log in the
 * temp folder. On Dispose it removes the settings keys from both the machine and user hives, so no
 * test sees another's values. Private static Installer methods are reached through reflection by
 * name. One test launches the installer executable as a separate process and captures its install
 * event with a local HTTP listener.
 */
using BrilaLix.hyperDroid.Common;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace BrilaLix.hyperDroid.Installer.Tests
{
    public class InstallerTests : IDisposable
    {
        public InstallerTests()
        {
            Logger.InitLog("Installer.Tests", null);
        }

        public void Dispose()
        {
            // The false argument keeps the delete from throwing when the key is already absent.
            Registry.LocalMachine.DeleteSubKeyTree(Strings.RegBasePath, false);
            Registry.CurrentUser.DeleteSubKeyTree(Strings.RegBasePath, false);
        }

        private static object CallInstaller(string method, params object[] args)
        {
            // Looks up a non-public static method by name and invokes it with no target instance;
            // the arguments must match its parameter list in order.
            return typeof(Installer).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        [Fact]
        public void StartSendsInstallEventWithStoredGuid()
        {
            string exe = typeof(Installer).Assembly.Location;
            HttpListener listener = new HttpListener();
            // The listener prefix is the same InstallEventUrl the installer reads from its own
            // configuration, so its event request arrives here.
            listener.Prefixes.Add(ConfigurationManager.OpenExeConfiguration(exe).AppSettings.Settings["InstallEventUrl"].Value);
            listener.Start();
            Process installer = Process.Start("mono", "\"" + exe + "\" TestGame");
            try
            {
                IAsyncResult pending = listener.BeginGetContext(null, null);
                // Waits up to 60 seconds for the first request; the assert fails if none arrives
                // in that time.
                Assert.True(pending.AsyncWaitHandle.WaitOne(60000));
                HttpListenerContext context = listener.EndGetContext(pending);
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                context.Response.Close();
                // The expected body rebuilds the form encoding with status started and is_new_guid
                // true. It uses the guid now stored in the user key, normalised through Guid.
                Assert.Equal("event=ti-install&status=started&guid=" + new Guid(Utils.GetUserGUID()) + "&is_new_guid=true", body);
            }
            finally
            {
                // The child process is killed whatever the outcome, so it does not outlive the
                // test.
                installer.Kill();
                listener.Stop();
            }
        }

        [Fact]
        public void SilentInstallStoresVersionAndCloses()
        {
            // Silent mode installs on Load and then closes the form, so Application.Run returns
            // and the stored version can be read back.
            Application.Run(new InstallerUi(true, "gamemanager", "TestGame"));
            Assert.Equal("2.2.21.6212", Registry.LocalMachine.OpenSubKey(Strings.RegBasePath).GetValue("Version"));
        }

        [Theory]
        [InlineData("1.0.0.0", true)]
        [InlineData("2.2.20.0.4959", true)]
        [InlineData("1", false)]
        public void OlderOrMalformedInstalledVersionLetsSetupGoOn(string installedVersion, bool compared)
        {
            string log = Path.Combine(Path.GetTempPath(), "BrilaLix", "Installer.Tests.log");
            File.Delete(log);
            Registry.LocalMachine.CreateSubKey(Strings.RegBasePath).SetValue("Version", installedVersion);
            CallInstaller("AbortIfAlreadyInstalled");
            // The log was deleted first so that only this call's lines count. The installed
            // version shows up in the log only when AbortIfAlreadyInstalled reaches its
            // comparison. The cases expect that for the four- and five-part strings but not for
            // the single number.
            Assert.Equal(compared, File.ReadAllText(log).Contains("Installed Version: " + installedVersion));
        }

        [Theory]
        [InlineData(null, "true")]
        [InlineData("not-a-guid", "true")]
        [InlineData("3f2504e0-4f89-41d3-9a0c-0305e82c3301", "false")]
        public void CreateUserGuidKeepsOnlyAValidStoredGuid(string storedGuid, string isNewGuid)
        {
            if (storedGuid != null)
            {
                Registry.CurrentUser.CreateSubKey(Strings.RegBasePath).SetValue("USER_GUID", storedGuid);
            }
            CallInstaller("CreateUserGuid");
            Assert.Equal(isNewGuid, Installer.sIsNewGuid);
            Guid guid = new Guid(Utils.GetUserGUID());
            // Only a valid stored guid is kept. The stored text therefore equals the resulting
            // guid exactly when isNewGuid is false; a missing or unparsable value yields a fresh
            // one.
            Assert.Equal(isNewGuid == "false", guid.ToString() == storedGuid);
        }

        [Fact]
        public void SecondLockHolderSeesInstallerRunning()
        {
            Mutex first;
            Assert.False(Utils.IsAlreadyRunning("BrilaLixTestLock", out first));
            bool secondSeesRunning = false;
            // A separate thread opens the same name, finds the mutex already existing and so
            // reports the installer as running.
            Thread second = new Thread(delegate()
            {
                Mutex other;
                secondSeesRunning = Utils.IsAlreadyRunning("BrilaLixTestLock", out other);
            });
            second.Start();
            second.Join();
            Assert.True(secondSeesRunning);
            // ReleaseMutex must be called on the owning thread, which is this one.
            first.ReleaseMutex();
        }

        [Fact]
        public void OnlyCertificatesWithoutPolicyErrorsAreAccepted()
        {
            // Sender, certificate and chain are passed as null; only the policy-error value
            // decides the result, and only None is expected to pass.
            Assert.True((bool)CallInstaller("ValidateRemoteCertificate", null, null, null, SslPolicyErrors.None));
            Assert.False((bool)CallInstaller("ValidateRemoteCertificate", null, null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
        }
    }
}
