/*
 * Runs ADCleanup.exe through TestDC on users and computers written by LDIF into a test OU that has
 * a Disabled OU beneath it, then reads the directory back to check what was disabled, stamped,
 * moved or deleted. Each test changes a few entries of the settings dictionary and calls Execute.
 * Execute checks that the output opens with the program's Start line and closes with its End line.
 * The constructor and Dispose both remove the test OU, so every test starts from an empty one.
 */
using System;
using System.Collections.Generic;
using Xunit;

/// <summary>
/// ADCleanup.exe run as its users run it, on users and computers in an OU of the test's own. An object made
/// by a test is created today, so its age is 0 days: a dormant age of 0 makes it dormant.
/// </summary>
public class ADCleanupTests : IDisposable
{
    const string OU = "OU=ADCleanupTest," + TestDC.Domain;
    const string DisabledOU = "OU=Disabled," + OU;

    public ADCleanupTests()
    {
        TestDC.Remove(OU);
        TestDC.Ldif("dn: " + OU + "\nobjectClass: organizationalUnit\n\ndn: " + DisabledOU + "\nobjectClass: organizationalUnit\n");
    }

    public void Dispose()
    {
        TestDC.Remove(OU);
    }

    /// <summary>
    /// Builds one LDIF record that ends in a blank line, so several records joined together can go
    /// to TestDC.Ldif in one call; ou places a user below the test OU.
    /// </summary>
    static string User(string name, string attributes = "userAccountControl: 544", string ou = OU)
    {
        return "dn: CN=" + name + "," + ou + "\nobjectClass: user\nsAMAccountName: " + name + "\n" + attributes + "\n\n";
    }

    /// <summary>
    /// Computers get the '$' that ends their sAMAccountName; attributes may be empty, which only
    /// adds one more blank line between records.
    /// </summary>
    static string Computer(string name, string attributes)
    {
        return "dn: CN=" + name + "," + OU + "\nobjectClass: computer\nsAMAccountName: " + name + "$\nuserAccountControl: 4128\n" + attributes + "\n\n";
    }

    /// <summary>
    /// Gives the description tail a disable 30 days ago would leave, with the deletion day set
    /// deleteInDays from today: Stamp(-1) dates it yesterday, so the object is due, and Stamp(1)
    /// dates it tomorrow, so it is not.
    /// </summary>
    static string Stamp(int deleteInDays)
    {
        return "|Disabled on " + DateTime.Now.AddDays(-30).ToShortDateString() + ". Will be deleted on " + DateTime.Now.AddDays(deleteInDays).ToShortDateString();
    }

    /// <summary>The settings of ADCleanup/App.config, with everything dormant and room for changes</summary>
    readonly Dictionary<string, string> settings = new Dictionary<string, string>
    {
        { "domainFQDN", "localhost/" + TestDC.Domain }, { "domainUserName", "CORP\\Administrator" },
        { "domainPassword", new Encryption641().Encrypt(TestDC.Password, "PLACEHOLDER_ENCRYPTION_KEY") }, { "verbose", "true" },
        { "userCleanup", "true" }, { "userExcludedDNs", "CN=Users," + TestDC.Domain + ";OU=Domain Controllers," + TestDC.Domain },
        { "userDormantAge", "0" }, { "userDisableLimit", "10" }, { "userDeleteLimit", "10" }, { "userDisabledOU", "LDAP://localhost/" + DisabledOU },
        { "userPrivilegedPrefix", "adm-" },
        { "computerCleanup", "true" }, { "computerExcludedDNs", "OU=Domain Controllers," + TestDC.Domain },
        { "computerDormantAge", "0" }, { "computerDisableLimit", "10" }, { "computerDeleteLimit", "10" }, { "computerDisabledOU", "LDAP://localhost/" + DisabledOU }
    };

    /// <summary>Runs ADCleanup.exe, whose Program hands its settings to Library and runs it</summary>
    string Execute()
    {
        // xUnit builds a new instance for each test, so a change to settings never reaches another
        // test; within one test, changes carry over from one Execute to the next.
        string output = TestDC.RunProgram("ADCleanup.exe", settings);
        // Output lines end in \n, so a run that stops before its End line fails here.
        Assert.Matches("^ADCleanup\t.*\tStart\n(.*\n)*ADCleanup\t.*\tEnd\n$", output);
        return output;
    }

    [Fact]
    public void DormantUserIsDisabledStampedAndMovedWithItsPrivilegedAccount()
    {
        // the privileged account's password never expires, so only its user's cleanup disables it
        TestDC.Ldif(User("jdoe", "userAccountControl: 544\ndescription: Jane Doe\nlastLogonTimestamp: 130000000000000000") + User("adm-jdoe", "userAccountControl: 66080") +
            User("ann") + User("adm-anne", "userAccountControl: 66080"));
        settings["userPrivilegedCleanup"] = "true";
        string output = Execute();

        // The expected stamp says disabled today, with deletion 30 days on. jdoe's own description
        // stays in front of it, while adm-jdoe, which had none, gets the stamp alone.
        string stamp = "|Disabled on " + DateTime.Now.ToShortDateString() + ". Will be deleted on " + DateTime.Now.AddDays(30).ToShortDateString();
        Assert.Equal("Jane Doe" + stamp, TestDC.Value("jdoe", "description"));
        Assert.Equal(stamp, TestDC.Value("adm-jdoe", "description"));
        foreach (string name in new[] { "jdoe", "adm-jdoe" })
        {
            Assert.True(TestDC.Disabled(name));
            Assert.Equal("CN=" + name + "," + DisabledOU, TestDC.Value(name, "distinguishedName"));
            Assert.Contains("Disabled user 'CN=" + name + "," + OU + "'", output);
        }
        // ann has no privileged account: another person's, whose name begins with hers, stays
        Assert.False(TestDC.Disabled("adm-anne"));
    }

    [Fact]
    public void UserPastItsDeleteOnIsDeletedWithItsPrivilegedAccount()
    {
        // jdoe carries a stamp whose deletion day was yesterday, so this run deletes it and, with
        // userPrivilegedCleanup on, adm-jdoe too.
        TestDC.Ldif(User("jdoe", "userAccountControl: 546\ndescription: x" + Stamp(-1)) + User("adm-jdoe", "userAccountControl: 66080"));
        settings["userPrivilegedCleanup"] = "true";
        string output = Execute();

        Assert.Null(TestDC.Value("jdoe", "cn"));
        Assert.Null(TestDC.Value("adm-jdoe", "cn"));
        Assert.Contains("Deleted user 'CN=adm-jdoe," + OU + "'", output);
    }

    [Fact]
    public void DormantComputerIsDisabledStampedAndMoved()
    {
        TestDC.Ldif(Computer("PC1", "operatingSystem: Windows 10 Enterprise"));
        Execute();

        Assert.True(TestDC.Disabled("PC1"));
        Assert.StartsWith("|Disabled on " + DateTime.Now.ToShortDateString(), TestDC.Value("PC1", "description"));
        Assert.Equal("CN=PC1," + DisabledOU, TestDC.Value("PC1", "distinguishedName"));
    }

    [Fact]
    public void ComputerPastItsDeleteOnIsDeleted()
    {
        TestDC.Ldif(Computer("PC1", "operatingSystem: Windows 10 Enterprise\ndescription: x" + Stamp(-1)));
        string output = Execute();

        Assert.Null(TestDC.Value("PC1", "cn"));
        Assert.Contains("Deleted computer 'CN=PC1," + OU + "'", output);
    }

    [Fact]
    public void AgeCountsFromTheNewestDateSoAnOldLogonOfANewUserIsNotDormant()
    {
        // The user is created today, so its age is 0 days whatever lastLogonTimestamp holds, which
        // stays below the dormant age of 90.
        TestDC.Ldif(User("jdoe", "userAccountControl: 544\nlastLogonTimestamp: 130000000000000000"));
        settings["userDormantAge"] = "90";
        Execute();

        Assert.False(TestDC.Disabled("jdoe"));
    }

    [Fact]
    public void ExpiredUserIsDisabledOnlyWithUserDisableExpired()
    {
        // accountExpires takes a FILETIME, here one day ago. The dormant age of 90 keeps the age
        // rule from disabling this new user, so only the expiry rule can.
        TestDC.Ldif(User("jdoe", "userAccountControl: 544\naccountExpires: " + DateTime.Now.AddDays(-1).ToFileTime()));
        settings["userDormantAge"] = "90";
        Execute();
        Assert.False(TestDC.Disabled("jdoe"));

        settings["userDisableExpired"] = "true";
        Execute();
        Assert.True(TestDC.Disabled("jdoe"));
    }

    [Fact]
    public void PasswordNeverExpiresUserIsExcludedOnlyWithItsSetting()
    {
        TestDC.Ldif(User("jdoe", "userAccountControl: 66080"));
        Execute();
        Assert.False(TestDC.Disabled("jdoe"));

        // On the first run the setting is absent from the dictionary and the user is left alone;
        // only an explicit false lets it be disabled.
        settings["userExcludePasswordNeverExpire"] = "false";
        Execute();
        Assert.True(TestDC.Disabled("jdoe"));
    }

    [Fact]
    public void UserIsExcludedByTheSuffixOfItsDNOrByItsGroup()
    {
        TestDC.Ldif("dn: OU=Keep," + OU + "\nobjectClass: organizationalUnit\n\n" + User("kept", ou: "OU=Keep," + OU) + User("member") +
            "dn: CN=Keepers," + OU + "\nobjectClass: group\nmember: CN=member," + OU + "\n");
        // The OU entry is written in lower case, so the suffix match must ignore case; the group's
        // DN excludes the user through its member value.
        settings["userExcludedDNs"] += ";ou=keep," + OU + ";CN=Keepers," + OU;
        Execute();

        Assert.False(TestDC.Disabled("kept"));
        Assert.False(TestDC.Disabled("member"));
    }

    [Fact]
    public void DisableLimitLeavesTheNextUserAndSaysSo()
    {
        TestDC.Ldif(User("first") + User("second"));
        settings["userDisableLimit"] = "1";
        string output = Execute();

        // Which user comes first depends on the search order, so the test only asks that exactly
        // one was disabled; the other is reported as a change not made.
        Assert.NotEqual(TestDC.Disabled("first"), TestDC.Disabled("second"));
        Assert.Contains("[NOT REAL] Disabled user", output);
    }

    [Fact]
    public void StampedUserBeforeItsDeleteOnIsLeftAlone()
    {
        // The user is dormant by age, yet its stamp's deletion day is tomorrow, so the run neither
        // disables it nor rewrites its description.
        TestDC.Ldif(User("jdoe", "userAccountControl: 544\ndescription: x" + Stamp(1)));
        Execute();

        Assert.False(TestDC.Disabled("jdoe"));
        Assert.Equal("x" + Stamp(1), TestDC.Value("jdoe", "description"));
    }

    [Fact]
    public void ServersAndComputersWithNoOperatingSystemAreExcludedWithComputerExcludeServers()
    {
        // The dictionary leaves computerExcludeServers out, so this checks what the program does
        // when that setting is missing; NOOS has no operatingSystem value at all.
        TestDC.Ldif(Computer("SRV1", "operatingSystem: Windows Server 2022") + Computer("NOOS", ""));
        Execute();

        Assert.False(TestDC.Disabled("SRV1"));
        Assert.False(TestDC.Disabled("NOOS"));
    }
}
