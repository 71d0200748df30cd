using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace AutoAD
{
    class Helpers
    {
        /// <summary>
        /// Get all the subnet entries from the subnet map
        /// </summary>
        /// <param name="SubnetFile">Path to the subnet map file</param>
        /// <returns>A list of strings containing all the file contents (line by line)</returns>
        public static List<string> GetSubnetEntries(string SubnetFile)
        {
            // Each line of the map is one entry; lines that are not in the four-field form are
            // dropped later by the parsers, not here.
            return File.ReadAllLines(SubnetFile).ToList();
        }
        /// <summary>
        /// Gets a unique list of SiteNames
        /// </summary>
        /// <param name="SubnetEntries"></param>
        /// <returns></returns>
        public static List<string> GetSites(List<string> SubnetEntries)
        {
            // create a list to store the sites
            List<string> Sites = new List<string>();
            // loop the entries
            foreach (string SubnetEntry in SubnetEntries)
            {
                // An entry has four fields split on '|': subnet, site name, computer unit and user
                // location. The subnet field is later split on '/' into address and mask.
                string[] SubnetData = SubnetEntry.Split('|');
                // GetUpperBound(0) == 3 means exactly four fields. Blank lines, comments and lines
                // with more or fewer fields are skipped silently.
                if (SubnetData.GetUpperBound(0) == 3)
                {
                    // Duplicates are checked after SiteSafeName is applied, so two raw names that
                    // map to the same safe name give one site.
                    if (!(Sites.Contains(ITtelligence.ActiveDirectory.SiteSafeName(SubnetData[1]))))
                    {
                        Sites.Add(ITtelligence.ActiveDirectory.SiteSafeName(SubnetData[1]));
                    }
                }
            }
            // return the sites
            return Sites;
        }

        /// <summary>
        /// Gets a unique list of SiteNames related to the region
        /// </summary>
        /// <param name="SubnetEntries"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetSiteUserLocations(List<string> SubnetEntries)
        {
            // create a dictionary to store subnet info
            Dictionary<string, string> Sites = new Dictionary<string, string>();
            // loop the entries
            foreach (string SubnetEntry in SubnetEntries)
            {
                // The same four-field rule applies here, so this list matches the one built by
                // GetSites.
                string[] SubnetData = SubnetEntry.Split('|');
                if (SubnetData.GetUpperBound(0) == 3)
                {
                    // If a site appears on several lines, the first line sets its user location
                    // and later lines for that site are ignored. Keys are safe names so they match
                    // the keys of GetSubnetsWithSites.
                    if (!(Sites.ContainsKey(ITtelligence.ActiveDirectory.SiteSafeName(SubnetData[1]))))
                    {
                        Sites.Add(ITtelligence.ActiveDirectory.SiteSafeName(SubnetData[1]), SubnetData[3]);
                    }
                }
            }
            // return the sites
            return Sites;
        }
        /// <summary>
        /// Get a unique list of SubnetAddress and related SiteName in the following format SubnetAddress, SiteName
        /// </summary>
        /// <param name="SubnetEntries"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetSubnetsWithSites(List<string> SubnetEntries)
        {
            // create a dictionary to store subnet info
            Dictionary<string, string> SubnetAndSiteList = new Dictionary<string, string>();
            // loop the entries
            foreach (string SubnetEntry in SubnetEntries)
            {
                string[] SubnetData = SubnetEntry.Split('|');
                if (SubnetData.GetUpperBound(0) == 3)
                {
                    // If the same subnet is listed twice, the first site wins and the later line
                    // is ignored without warning.
                    if (!(SubnetAndSiteList.ContainsKey(SubnetData[0])))
                    {
                        SubnetAndSiteList.Add(SubnetData[0], ITtelligence.ActiveDirectory.SiteSafeName(SubnetData[1]));
                    }
                }
            }
            // return the sites
            return SubnetAndSiteList;
        }

        /// <summary>
        /// Get a unique list of available OUs
        /// </summary>
        /// <param name="SubnetEntries"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetOUs(List<string> SubnetEntries)
        {
            // create a dictionary to store OU info
            Dictionary<string, string> OUList = new Dictionary<string, string>();
            // loop the entries
            foreach (string SubnetEntry in SubnetEntries)
            {
                // Both the computer unit (field 2) and the user location (field 3) are collected,
                // because users are moved into locations that must exist as units too.
                string[] SubnetData = SubnetEntry.Split('|');
                if (SubnetData.GetUpperBound(0) == 3)
                {
                    // Key and value are the same text. The dictionary is used only as a set that
                    // keeps first-seen order for creation.
                    if (!(OUList.ContainsKey(SubnetData[2])))
                    {
                        OUList.Add(SubnetData[2], SubnetData[2]);
                    }
                    if (!(OUList.ContainsKey(SubnetData[3])))
                    {
                        OUList.Add(SubnetData[3], SubnetData[3]);
                    }
                }
            }
            // return the OUs
            return OUList;
        }

        /// <summary>
        /// Get a unique list of subnets
        /// </summary>
        /// <param name="SubnetEntries"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetSubnetsForComputers(List<string> SubnetEntries)
        {
            // create a dictionary to store subnet info
            Dictionary<string, string> SubnetAndOUList = new Dictionary<string, string>();
            // loop the entries
            foreach (string SubnetEntry in SubnetEntries)
            {
                // Maps each subnet to its computer unit. Computers are matched against these keys,
                // so the subnet field must hold an address and a mask around a single '/'.
                string[] SubnetData = SubnetEntry.Split('|');
                if (SubnetData.GetUpperBound(0) == 3)
                {
                    // On a duplicate subnet the first line's unit wins, which matches the
                    // first-wins rule in GetSubnetsWithSites.
                    if (!(SubnetAndOUList.ContainsKey(SubnetData[0])))
                    {
                        SubnetAndOUList.Add(SubnetData[0], SubnetData[2]);
                    }
                }
            }
            // return the subnets
            return SubnetAndOUList;
        }

        /// <summary>
        /// Checks whether the computer or user object exists in a protected OU, if so then don't change them
        /// </summary>
        /// <param name="path"></param>
        /// <param name="blackListDNs"></param>
        /// <returns></returns>
        public static bool AllowedToChange(string path, List<string> blackListDNs)
        {
            // The two fixed names are matched with case, whatever the blacklist holds.
            if ((path.Contains("Domain Controllers")) || (path.Contains("Builtin")))
            {
                return false;
            }
            foreach (string blackListDN in blackListDNs)
            {
                // The blacklist is matched by suffix, ignoring case, so an entry such as
                // "OU=Servers,DC=x" also protects every object below it.
                if (path.ToLower().EndsWith(blackListDN.ToLower()))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Gets the users, returns a list<username, login IP> 
        /// </summary>
        /// <param name="Computers"></param>
        /// <returns></returns>
        public static Dictionary<string,string> GetUserLoginIPs(Dictionary<string,string> Computers)
        {
            // list of last logins to keep track of what the most recent is
            Dictionary<string, DateTime> LastLogins = new Dictionary<string,DateTime>();
            // list of users and the IP of their latest login
            Dictionary<string, string> LoginIPs = new Dictionary<string,string>();
            // loop all the computers
            foreach (KeyValuePair<string,string> computer in Computers)
            {
                // Any entry that cannot be parsed, for example one with fewer than four fields or
                // a field 3 shorter than five characters, is skipped. One bad computer does not
                // stop the others.
                try
                {
                    // parse the computer info
                    string[] computerInfo = computer.Value.Split('|');
                    // Field 3 is read as "<user> logged in on <date> at <ip>" plus five trailing
                    // characters that are cut off.
                    string login = computerInfo[3];
                    login = login.Substring(0, login.Length - 5).Replace(" logged in on ", "|").Replace(" at ", "|");
                    string[] loginParts = login.Split('|');
                    // Exactly three parts are required. A user name or IP that holds " at " or '|'
                    // makes the entry be skipped.
                    if (loginParts.GetUpperBound(0) == 2)
                    {
                        string username = loginParts[0];
                        DateTime lastlogin = DateTime.MinValue;
                        try
                        {
                            // Day-first with slashes is tried first, then with dashes. A date that
                            // fits neither stays at MinValue, so any dated login from another
                            // computer replaces it.
                            lastlogin = DateTime.ParseExact(loginParts[1], "dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            try
                            {
                                lastlogin = DateTime.ParseExact(loginParts[1], "dd-MM-yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                            }
                            catch
                            {
                                lastlogin = DateTime.MinValue;
                            }
                        }
                        string loginIP = loginParts[2];
                        // store the data
                        if (LastLogins.ContainsKey(username))
                        {
                            // Only a strictly later login replaces the stored one. On equal times
                            // the first computer enumerated keeps the user.
                            if (lastlogin > LastLogins[username])
                            {
                                LastLogins[username] = lastlogin;
                                // The value is the login IP. The caller looks up the site whose
                                // subnet holds it.
                                LoginIPs[username] = loginIP;
                            }
                        }
                        else
                        {
                            LastLogins[username] = lastlogin;
                            LoginIPs[username] = loginIP;
                        }
                    }
                }
                catch
                {
                    // attempt to parse next value
                }
            }
            // return a <username, login IP> list
            return LoginIPs;
        }
    }
}
