using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using ITtelligence.Models;

namespace ITtelligence
{
    /// <summary>
    /// The directory calls of AutoAD. A call that changes something returns true when it made the change, or,
    /// with forReal off, when it would have made it and changed nothing; its message says which, at verbose
    /// level 0. Nothing to do is false at level 1, and a failure is false at level 0 with the reason.
    /// The searchers are not disposed: under Mono, closing an LDAP connection races its reader thread and can
    /// throw. Their finalizers close them, and the programs' App.config keeps such a throw from ending them.
    /// </summary>
    public class ActiveDirectory
    {
        /// <summary>
        /// Gets the name as a valid site name: each character that is not a letter, digit or '-' becomes '-'
        /// </summary>
        public static string SiteSafeName(string name)
        {
            return new string(name.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '-').ToArray());
        }

        /// <summary>
        /// Creates an organizational unit, and any of its parent OUs that are missing, under the domain
        /// </summary>
        public static bool CreateOU(DomainInfo domainInfo, bool forReal, string ouDN, out string message, out int verboseLevel)
        {
            return Change(forReal, "Organizational Unit " + ouDN, "created", () => Exists(domainInfo, domainInfo.DN, ouDN),
                () => AddOU(domainInfo, ouDN), out message, out verboseLevel);
        }

        /// <summary>
        /// Creates a site with its NTDS Site Settings and Servers
        /// </summary>
        public static bool CreateSite(DomainInfo domainInfo, bool forReal, string siteName, out string message, out int verboseLevel)
        {
            string siteDN = "CN=" + siteName + "," + SitesDN(domainInfo);
            return Change(forReal, "Site " + siteName, "created", () => Exists(domainInfo, SitesDN(domainInfo), siteDN), () =>
            {
                Add(domainInfo, SitesDN(domainInfo), "CN=" + siteName, "site").CommitChanges();
                Add(domainInfo, siteDN, "CN=NTDS Site Settings", "nTDSSiteSettings").CommitChanges();
                Add(domainInfo, siteDN, "CN=Servers", "serversContainer").CommitChanges();
            }, out message, out verboseLevel);
        }

        /// <summary>
        /// Creates a subnet such as 10.1.0.0/16, linked to its site
        /// </summary>
        public static bool CreateSubnet(DomainInfo domainInfo, bool forReal, string siteName, string subnet, out string message, out int verboseLevel)
        {
            string subnetsDN = "CN=Subnets," + SitesDN(domainInfo);
            return Change(forReal, "Subnet " + subnet + " in site " + siteName, "created",
                () => Exists(domainInfo, subnetsDN, "CN=" + subnet + "," + subnetsDN), () =>
            {
                DirectoryEntry entry = Add(domainInfo, subnetsDN, "CN=" + subnet, "subnet");
                entry.Properties["siteObject"].Value = "CN=" + siteName + "," + SitesDN(domainInfo);
                entry.CommitChanges();
            }, out message, out verboseLevel);
        }

        /// <summary>
        /// Gets the computers by name, each as "dNSHostName|parent OU DN|own DN|description"
        /// </summary>
        /// <param name="includeServers">Without it, a computer whose operating system holds "server" is left out</param>
        public static Dictionary<string, string> GetComputers(DomainInfo domainInfo, bool includeServers)
        {
            Dictionary<string, string> computers = new Dictionary<string, string>();
            DirectorySearcher searcher = new DirectorySearcher(Entry(domainInfo, domainInfo.DN), "(objectCategory=computer)");
            searcher.PageSize = 1000;
            foreach (SearchResult computer in searcher.FindAll())
            {
                if (includeServers || !Value(computer, "operatingSystem").ToLower().Contains("server"))
                {
                    string dn = Value(computer, "distinguishedName");
                    computers[Value(computer, "cn")] = Value(computer, "dNSHostName") + "|" + Parent(dn) + "|" + dn + "|" + Value(computer, "description");
                }
            }
            return computers;
        }

        /// <summary>
        /// Gets the DN of the user with this sAMAccountName, "" when there is none
        /// </summary>
        public static string GetObjectDn(string username, DomainInfo domainInfo)
        {
            return FindDn(domainInfo, "(&(objectCategory=person)(sAMAccountName=" + username + "))");
        }

        /// <summary>
        /// Moves a user into an organizational unit
        /// </summary>
        public static bool MoveUser(DomainInfo domainInfo, bool forReal, string username, string ouDN, out string message, out int verboseLevel)
        {
            return Move(domainInfo, forReal, "User " + username, GetObjectDn(username, domainInfo), ouDN, out message, out verboseLevel);
        }

        /// <summary>
        /// Moves a computer, by its name, into an organizational unit
        /// </summary>
        public static bool MoveComputer(DomainInfo domainInfo, bool forReal, string computerName, string ouDN, out string message, out int verboseLevel)
        {
            string dn = FindDn(domainInfo, "(&(objectCategory=computer)(cn=" + computerName + "))");
            return Move(domainInfo, forReal, "Computer " + computerName, dn, ouDN, out message, out verboseLevel);
        }

        private static bool Move(DomainInfo domainInfo, bool forReal, string what, string dn, string ouDN, out string message, out int verboseLevel)
        {
            return Change(forReal, what, "moved to " + ouDN, () =>
            {
                if (dn == "")
                {
                    throw new ArgumentException("Not found");
                }
                return Parent(dn).Equals(ouDN, StringComparison.OrdinalIgnoreCase);
            }, () => Entry(domainInfo, dn).MoveTo(Entry(domainInfo, ouDN)), out message, out verboseLevel);
        }

        /// <summary>
        /// Makes one change, unless done() says that there is nothing to do. With forReal off, only says
        /// what it would have done.
        /// </summary>
        private static bool Change(bool forReal, string what, string action, Func<bool> done, Action change, out string message, out int verboseLevel)
        {
            verboseLevel = 0;
            try
            {
                if (done())
                {
                    message = what + " was not " + action + ". It is there already";
                    verboseLevel = 1;
                    return false;
                }
                if (forReal)
                {
                    change();
                }
                message = (forReal ? "" : "[NOT REAL] ") + what + " was " + action;
                return true;
            }
            catch (Exception e)
            {
                message = what + " was not " + action + ". " + e.Message.Replace(Environment.NewLine, "");
                return false;
            }
        }

        private static void AddOU(DomainInfo domainInfo, string ouDN)
        {
            string parentDN = Parent(ouDN);
            if (parentDN.Length > domainInfo.DN.Length && !Exists(domainInfo, domainInfo.DN, parentDN))
            {
                AddOU(domainInfo, parentDN);
            }
            Add(domainInfo, parentDN, ouDN.Substring(0, ouDN.Length - parentDN.Length - 1), "organizationalUnit").CommitChanges();
        }

        private static DirectoryEntry Add(DomainInfo domainInfo, string parentDN, string name, string className)
        {
            DirectoryEntry entry = Entry(domainInfo, parentDN).Children.Add(name, className);
            // Mono does not send the class by itself
            entry.Properties["objectClass"].Value = className;
            return entry;
        }

        private static bool Exists(DomainInfo domainInfo, string baseDN, string dn)
        {
            return new DirectorySearcher(Entry(domainInfo, baseDN), "(distinguishedName=" + dn + ")").FindOne() != null;
        }

        private static string FindDn(DomainInfo domainInfo, string filter)
        {
            SearchResult result = new DirectorySearcher(Entry(domainInfo, domainInfo.DN), filter).FindOne();
            return result == null ? "" : Value(result, "distinguishedName");
        }

        private static DirectoryEntry Entry(DomainInfo domainInfo, string dn)
        {
            return new DirectoryEntry("LDAP://" + domainInfo.FQDN + "/" + dn, domainInfo.NetBIOS + "\\" + domainInfo.UserName, domainInfo.Password);
        }

        private static string SitesDN(DomainInfo domainInfo)
        {
            return "CN=Sites,CN=Configuration," + domainInfo.DN;
        }

        private static string Parent(string dn)
        {
            return dn.Substring(dn.IndexOf(',') + 1);
        }

        private static string Value(SearchResult result, string name)
        {
            return result.Properties.Contains(name) ? result.Properties[name][0].ToString() : "";
        }
    }
}
