/*
 * Runs AutoAD.exe through TestDC with a subnet map whose OUs sit under a test OU, then checks its
 * output and the directory it changed. Run turns each named switch to true before starting the
 * program, and settings keep their changes, so one test can run the program twice. The constructor
 * calls Dispose first. That clears both the test OU and the sites and subnets the map creates
 * under the configuration partition, which lie outside the test OU.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ITtelligence;
using Xunit;

/// <summary>
/// AutoAD.exe run as its users run it, on a subnet map whose OUs lie in an OU of the test's own. Computers
/// resolve by name: localhost is 127.0.0.1, in the map's 127.0.0.0/24.
/// </summary>
public class AutoADTests : IDisposable
{
    const string OU = "OU=AutoADTest," + TestDC.Domain;
    const string Sites = "CN=Sites,CN=Configuration," + TestDC.Domain;
    const string HeadComputers = "OU=Computers,OU=Head," + OU;
    const string HeadUsers = "OU=Users,OU=Head," + OU;
    const string BranchUsers = "OU=Users,OU=Branch," + OU;

    /// <summary>
    /// Each ';' entry of NetworkSubnets reads subnet/prefix|site|computer OU|user OU. The site
    /// names hold a space, which SiteSafeName turns into '-', so 'Test Head' becomes CN=Test-Head.
    /// </summary>
    readonly Dictionary<string, string> settings = new Dictionary<string, string>
    {
        // the third line has three fields only
        { "NetworkSubnets", "127.0.0.0/24|Test Head|" + HeadComputers + "|" + HeadUsers + ";10.2.0.0/16|Test Branch|OU=Computers,OU=Branch," + OU + "|" + BranchUsers +
            ";10.9.0.0/16|Test Broken|OU=Broken," + OU },
        { "UserExcludedDNs", "CN=Users," + TestDC.Domain + ";OU=Excluded," + OU },
        { "ComputerExcludedDNs", "OU=Domain Controllers," + TestDC.Domain + ";OU=Excluded," + OU },
        { "forReal", "true" }, { "domainNetBIOS", "CORP" }, { "domainDN", TestDC.Domain }, { "domainFQDN", "localhost" },
        { "connectionUserName", "Administrator" },
        { "connectionPassword", new Encryption641().Encrypt(TestDC.Password, "YOUR_PASSWORD_DECRYPTION_KEY") },
        { "maxChanges", "100" }, { "verboseLevel", "1" }, { "logFile", "AutoAD.log" }
    };

    public AutoADTests()
    {
        Dispose();
        TestDC.Ldif("dn: " + OU + "\nobjectClass: organizationalUnit\n\ndn: OU=Excluded," + OU + "\nobjectClass: organizationalUnit\n");
    }

    public void Dispose()
    {
        // Sites are removed by their '-' form, as they are created, and subnets under CN=Subnets,
        // where CreateSubnet puts them.
        foreach (string dn in new[] { OU, "CN=Test-Head," + Sites, "CN=Test-Branch," + Sites, "CN=127.0.0.0/24,CN=Subnets," + Sites, "CN=10.2.0.0/16,CN=Subnets," + Sites })
        {
            TestDC.Remove(dn);
        }
    }

    static string Computer(string name, string attributes, string ou = OU)
    {
        // Windows 11 Pro holds no 'server', so GetComputers keeps these computers even when
        // servers are left out.
        return "dn: CN=" + name + "," + ou + "\nobjectClass: computer\nsAMAccountName: " + name + "$\noperatingSystem: Windows 11 Pro\n" + attributes + "\n\n";
    }

    string Run(params string[] switches)
    {
        foreach (string name in switches)
        {
            settings[name] = "true";
        }
        return TestDC.RunProgram("AutoAD.exe", settings);
    }

    [Fact]
    public void CreatesTheOUsOfTheMapAndSkipsLinesThatAreNotFourFields()
    {
        // Creating OU=Computers,OU=Head also creates the missing OU=Head above it, through AddOU's
        // recursion on the parent DN.
        string output = Run("createOUs");

        Assert.Contains("Organizational Unit " + HeadComputers + " was created", output);
        // every line but the first, which comes before the log file is read from the settings
        Assert.EndsWith(File.ReadAllText(Path.Combine(TestDC.ProgramFolder, "AutoAD.log")), output);
        foreach (string ou in new[] { "Computers", "Users" })
        {
            Assert.NotNull(TestDC.Value(ou, "cn", "OU=Head," + OU));
            Assert.NotNull(TestDC.Value(ou, "cn", "OU=Branch," + OU));
        }
        Assert.DoesNotContain("Broken", output);
    }

    [Fact]
    public void CreatesEachSiteAndSubnetLinkedToIt()
    {
        // CreateSite adds the site with its NTDS Site Settings and Servers children, and
        // CreateSubnet points each subnet's siteObject at its site's DN.
        Run("createSitesAndSubnets");

        Assert.NotNull(TestDC.Value("NTDS Site Settings", "cn", "CN=Test-Head," + Sites));
        Assert.NotNull(TestDC.Value("Servers", "cn", "CN=Test-Head," + Sites));
        Assert.Equal("CN=Test-Branch," + Sites, TestDC.Value("10.2.0.0/16", "siteObject", Sites));
    }

    [Fact]
    public void MovesAComputerIntoTheOUOfItsSubnet()
    {
        TestDC.Ldif(Computer("PC1", "dNSHostName: localhost"));
        string output = Run("createOUs", "moveComputers");

        Assert.Contains("Computer PC1 was moved to " + HeadComputers, output);
        Assert.Equal("CN=PC1," + HeadComputers, TestDC.Value("PC1", "distinguishedName"));
    }

    [Fact]
    public void MovesAUserIntoTheUserOUOfTheSiteOfItsLatestLogin()
    {
        // the latest login comes first, so a later computer that is read must not win
        TestDC.Ldif(Computer("PC1", "description: bob logged in on 17/12/2026 09:30 at 10.2.0.7 (ok)") +
            Computer("PC2", "description: bob logged in on 16/12/2026 18:05 at 127.0.0.9 (ok)") +
            "dn: CN=bob," + OU + "\nobjectClass: user\nsAMAccountName: bob\n");
        string output = Run("createOUs", "moveUsers");

        Assert.True(output.Contains("User bob was moved to " + BranchUsers), output);
        Assert.Equal("CN=bob," + BranchUsers, TestDC.Value("bob", "distinguishedName"));
    }

    [Fact]
    public void WithForRealOffNothingChanges()
    {
        TestDC.Ldif(Computer("PC1", "dNSHostName: localhost"));
        settings["forReal"] = "false";
        string output = Run("createOUs", "createSitesAndSubnets", "moveComputers");

        Assert.Contains("[NOT REAL] Organizational Unit " + HeadComputers + " was created", output);
        // With forReal off the move is still reported: Move only compares PC1's parent with the
        // target, so the target OU need not exist.
        Assert.Contains("[NOT REAL] Computer PC1 was moved to " + HeadComputers, output);
        Assert.Null(TestDC.Value("Head", "cn"));
        Assert.Null(TestDC.Value("Test-Head", "cn", Sites));
        Assert.Equal("CN=PC1," + OU, TestDC.Value("PC1", "distinguishedName"));
    }

    [Fact]
    public void MaxChangesStopsTheNextChangeAndAnotherRunFindsNothingToDo()
    {
        settings["maxChanges"] = "1";
        string output = Run("createOUs");
        // The first allowed change creates the Head computer OU together with Head itself, and the
        // next Change call is refused.
        Assert.Contains("Organizational Unit " + HeadUsers + " was not created. MaxChanges limit reached", output);
        Assert.NotNull(TestDC.Value("Computers", "cn", "OU=Head," + OU));
        Assert.Null(TestDC.Value("Users", "cn", "OU=Head," + OU));

        // at verbose level 0, that the first OU is there already is not shown
        settings["verboseLevel"] = "0";
        // The second run finds the computer OU already in place, so its one allowed change goes to
        // the Users OU.
        output = Run("createOUs");
        Assert.DoesNotContain(HeadComputers, output);
        Assert.NotNull(TestDC.Value("Users", "cn", "OU=Head," + OU));
    }

    [Fact]
    public void ExcludedComputersAndUsersAndServersAreNotMoved()
    {
        TestDC.Ldif(Computer("PC1", "dNSHostName: localhost\ndescription: bob logged in on 17/12/2026 09:30 at 10.2.0.7 (ok)", "OU=Excluded," + OU) +
            "dn: CN=bob,OU=Excluded," + OU + "\nobjectClass: user\nsAMAccountName: bob\n\n" +
            Computer("SRV1", "dNSHostName: localhost").Replace("Windows 11 Pro", "Windows Server 2022"));
        // SRV1's operating system holds 'server', so GetComputers leaves it out and it is never
        // moved; PC1 and bob sit in OU=Excluded, which both exclusion lists name.
        string output = Run("createOUs", "moveComputers", "moveUsers");

        Assert.Contains("Computer PC1 was not moved. Not allowed", output);
        Assert.Contains("User bob was not moved. Not allowed", output);
        Assert.Equal("CN=PC1,OU=Excluded," + OU, TestDC.Value("PC1", "distinguishedName"));
        Assert.Equal("CN=bob,OU=Excluded," + OU, TestDC.Value("bob", "distinguishedName"));
        Assert.Equal("CN=SRV1," + OU, TestDC.Value("SRV1", "distinguishedName"));
    }

    [Fact]
    public void WithNoExclusionsAComputerInDomainControllersIsNotMoved()
    {
        // Even with no exclusions, a computer under an OU named Domain Controllers is refused.
        // Here that OU is the test's own and not the domain's, so the refusal follows the name in
        // the DN.
        settings["ComputerExcludedDNs"] = "";
        TestDC.Ldif("dn: OU=Domain Controllers," + OU + "\nobjectClass: organizationalUnit\n\n" + Computer("PC1", "dNSHostName: localhost", "OU=Domain Controllers," + OU));
        string output = Run("createOUs", "moveComputers");

        Assert.Contains("Computer PC1 was not moved. Not allowed", output);
        Assert.Equal("CN=PC1,OU=Domain Controllers," + OU, TestDC.Value("PC1", "distinguishedName"));
    }

    [Fact]
    public void ASettingThatDoesNotConvertStopsTheRun()
    {
        // Config.GetValue's Convert.ToInt32 throws on 'many', and the run ends with Unable to load
        // before it creates any OU.
        settings["maxChanges"] = "many";
        string output = Run("createOUs");

        Assert.Contains("Config File >>>\t" + DateTime.Now.ToShortDateString(), output);
        Assert.Matches("Unable to load\n.*Done\n$", output);
        Assert.Null(TestDC.Value("Head", "cn"));
    }

    [Fact]
    public void IsIPAddressInSubnetHoldsTheEdgesOfItsPrefix()
    {
        Assert.True(Networks.IsIPAddressInSubnet("10.1.0.0", "10.1.0.0", "16"));
        Assert.True(Networks.IsIPAddressInSubnet("10.1.255.255", "10.1.0.0", "16"));
        Assert.False(Networks.IsIPAddressInSubnet("10.0.255.255", "10.1.0.0", "16"));
        Assert.False(Networks.IsIPAddressInSubnet("10.2.0.0", "10.1.0.0", "16"));
        // A prefix of 0 takes the explicit empty mask, so every address matches; 32 shifts by
        // nothing and keeps all bits, so only the exact address matches.
        Assert.True(Networks.IsIPAddressInSubnet("192.168.7.9", "0.0.0.0", "0"));
        Assert.False(Networks.IsIPAddressInSubnet("10.1.0.2", "10.1.0.1", "32"));
    }
}
