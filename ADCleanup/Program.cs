/*
 * Reads the user and computer cleanup settings from ITtelligence.Config into a Library object and
 * then runs it, with Start and End messages around the run. Each setting is fetched by key with a
 * default value and a declared value type, and the object result is cast to the type of the
 * matching Library property. Every property is assigned before Execute is called.
 */
using System.DirectoryServices.AccountManagement;
using System;
using System.DirectoryServices;

namespace ADCleanup
{
    class Program
    {
        /// <summary>
        /// These are the bit values of the Active Directory userAccountControl attribute. Each is a
        /// single power of two, so flags combine with OR and are tested with AND; for example, 512
        /// | 2 = 514 is a normal account that is disabled.
        /// </summary>
        private const long ADS_UF_SCRIPT = 1;
        private const long ADS_UF_ACCOUNTDISABLE = 2;
        private const long ADS_UF_HOMEDIR_REQUIRED = 8;
        private const long ADS_UF_LOCKOUT = 16;
        private const long ADS_UF_PASSWD_NOTREQD = 32;
        private const long ADS_UF_PASSWD_CANT_CHANGE = 64;
        private const long ADS_UF_ENCRYPTED_TEXT_PASSWORD_ALLOWED = 128;
        private const long ADS_UF_TEMP_DUPLICATE_ACCOUNT = 256;
        private const long ADS_UF_NORMAL_ACCOUNT = 512;

        /// <summary>
        /// As a static initializer, this runs once, when the Program type is first initialized.
        /// </summary>
        private static Encryption641 encryption641 = new Encryption641();

        // General settings
        private static string domainFQDN;
        private static string domainUserName;
        private static string domainPassword;
        private static bool verbose;

        // User settings
        private static string userExcludedDNs;
        private static bool userExcludePasswordNeverExpire;
        private static int userDormantAge;
        private static int userDeleteAfter;
        private static int userDisableLimit;
        private static int userDeleteLimit;
        private static string userDisabledOU;

        // Computer settings
        private static string computerExcludedDNs;
        private static bool computerExcludeServers;
        private static int computerDormantAge;
        private static int computerDeleteAfter;
        private static int computerDisableLimit;
        private static int computerDeleteLimit;
        private static string computerDisabledOU;

        // Internals
        private static bool userCleanup;
        private static bool computerCleanup;

        /// <summary>
        /// Settings come only from ITtelligence.Config; the command-line arguments are not read.
        /// </summary>
        static void Main(string[] args)
        {
            Library library = new Library();
            // GetValue returns object, so each cast here converts at run time; a result of any
            // other runtime type throws InvalidCastException.
            library.domainFQDN = (string)ITtelligence.Config.GetValue("domainFQDN", "", ITtelligence.Config.ConfigValueType.String, "");
            library.domainUserName = (string)ITtelligence.Config.GetValue("domainUserName", "", ITtelligence.Config.ConfigValueType.String, "");
            library.domainPassword = (string)ITtelligence.Config.GetValue("domainPassword", "", ITtelligence.Config.ConfigValueType.String, "PLACEHOLDER_ENCRYPTION_KEY");
            library.verbose = (bool)ITtelligence.Config.GetValue("verbose", false, ITtelligence.Config.ConfigValueType.Boolean, "");

            // The cleanup switches default to false, so the user pass stays off unless the key is
            // set.
            library.userCleanup = (bool)ITtelligence.Config.GetValue("userCleanup", false, ITtelligence.Config.ConfigValueType.Boolean, "");
            // The excluded DNs use GetMultiValue, which takes only the key, with no default or
            // type argument, and its result is assigned without a cast.
            library.userExcludedDNs = ITtelligence.Config.GetMultiValue("userExcludedDNs");
            // This exclusion flag defaults to true, unlike the cleanup switches.
            library.userExcludePasswordNeverExpire = (bool)ITtelligence.Config.GetValue("userExcludePasswordNeverExpire", true, ITtelligence.Config.ConfigValueType.Boolean, "");
            // The defaults are int literals (90, 30, 0), so when boxed they unbox directly through
            // the (int) cast; a boxed long would not unbox to int.
            library.userDormantAge = (int)ITtelligence.Config.GetValue("userDormantAge", 90, ITtelligence.Config.ConfigValueType.Integer, "");
            library.userDeleteAfter = (int)ITtelligence.Config.GetValue("userDeleteAfter", 30, ITtelligence.Config.ConfigValueType.Integer, "");
            library.userDisableLimit = (int)ITtelligence.Config.GetValue("userDisableLimit", 0, ITtelligence.Config.ConfigValueType.Integer, "");
            library.userDeleteLimit = (int)ITtelligence.Config.GetValue("userDeleteLimit", 0, ITtelligence.Config.ConfigValueType.Integer, "");
            library.userDisabledOU = (string)ITtelligence.Config.GetValue("userDisabledOU", "", ITtelligence.Config.ConfigValueType.String, "");
            library.userDisableExpired = (bool)ITtelligence.Config.GetValue("userDisableExpired", false, ITtelligence.Config.ConfigValueType.Boolean, "");
            library.userPrivilegedCleanup = (bool)ITtelligence.Config.GetValue("userPrivilegedCleanup", false, ITtelligence.Config.ConfigValueType.Boolean, "");
            library.userPrivilegedPrefix = (string)ITtelligence.Config.GetValue("userPrivilegedPrefix", "", ITtelligence.Config.ConfigValueType.String, "");
            library.userPrivilegedSuffix = (string)ITtelligence.Config.GetValue("userPrivilegedSuffix", "", ITtelligence.Config.ConfigValueType.String, "");

            // The computer block mirrors the user block, with a server exclusion in place of the
            // password-never-expire flag and no expired-account or privileged-account settings.
            library.computerCleanup = (bool)ITtelligence.Config.GetValue("computerCleanup", false, ITtelligence.Config.ConfigValueType.Boolean, "");
            library.computerExcludedDNs = ITtelligence.Config.GetMultiValue("computerExcludedDNs");
            library.computerExcludeServers = (bool)ITtelligence.Config.GetValue("computerExcludeServers", true, ITtelligence.Config.ConfigValueType.Boolean, "");
            library.computerDormantAge = (int)ITtelligence.Config.GetValue("computerDormantAge", 90, ITtelligence.Config.ConfigValueType.Integer, "");
            library.computerDeleteAfter = (int)ITtelligence.Config.GetValue("computerDeleteAfter", 30, ITtelligence.Config.ConfigValueType.Integer, "");
            library.computerDisableLimit = (int)ITtelligence.Config.GetValue("computerDisableLimit", 0, ITtelligence.Config.ConfigValueType.Integer, "");
            library.computerDeleteLimit = (int)ITtelligence.Config.GetValue("computerDeleteLimit", 0, ITtelligence.Config.ConfigValueType.Integer, "");
            library.computerDisabledOU = (string)ITtelligence.Config.GetValue("computerDisabledOU", "", ITtelligence.Config.ConfigValueType.String, "");

            // Display a message
            library.ShowMessage("Start");

            // The End message is shown only if Execute returns normally, because nothing here
            // catches exceptions.
            library.Execute();

            // Display a message
            library.ShowMessage("End");
        }
    }
}
