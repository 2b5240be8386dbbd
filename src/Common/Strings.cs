/*
 * Shared constants: the installer's lock name, the registry subkey path holding settings, and an
 * upgrade refusal message.
 */
namespace BrilaLix.hyperDroid.Common
{
    public static class Strings
    {
        public const string InstallerLockName = "BrilaLixInstallerLock";
        public const string RegBasePath = @"Software\BrilaLix";
        public const string UpgradeNotSupported = "Upgrading BrilaLix 0.7 is not supported. Please uninstall it first.";
    }
}
