/*
 * Runs a single pass that brings Active Directory in line with a subnet map read from config,
 * where each map line ties a subnet to a site, a computer OU and a user location. The Helpers
 * methods turn those lines into lookup tables. Then, as the config flags allow, OUs, sites and
 * subnets are created and users and computers are moved, each through ITtelligence.ActiveDirectory
 * calls that return a message and its verbose level. Every step logs through
 * LogAndDisplayActionResult. A failed load sets stopProcess so later steps are skipped, and one
 * changesMade counter caps all writes of the run at maxChanges.
 */
using System;
using System.Collections.Generic;
using System.Security;
using ITtelligence;

namespace AutoAD
{
    /*
        AutoAD builds automatically builds sites based on the IP address, createt the site if it doesn't exist
        then moves all the discovered computers into the correct location. Then it also moves all users that have logged in 
        to the correct site as well.
        No more manually moving of all the computers and users
    */
    class Program
    {
        /// <summary>
        /// Set from the logFile config value. Until then it is null, so the first log lines reach
        /// only the console: the StreamWriter constructor throws and the logger swallows the error.
        /// </summary>
        static string _logFile;

        /// <summary>
        /// Main method
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            // constant session header
            Console.WriteLine("   _____          __            _____  ________   ");
            Console.WriteLine("  /  _  \\  __ ___/  |_  ____   /  _  \\ \\______ \\  ");
            Console.WriteLine(" /  /_\\  \\|  |  \\   __\\/  _ \\ /  /_\\  \\ |    |  \\ ");
            Console.WriteLine("/    |    \\  |  /|  | (  <_> )    |    \\|    `   \\");
            Console.WriteLine("\\____|__  /____/ |__|  \\____/\\____|__  /_______  /");
            Console.WriteLine("        \\/                           \\/        \\/ ");
            Console.WriteLine("Copyright (C) Jordan Sample - All Rights Reserved");
            Console.WriteLine("Unauthorized copying of this file, via any medium is strictly prohibited");
            Console.WriteLine("Proprietary and confidential");
            Console.WriteLine("License to this software in any form does not entitle you to the source code ");
            Console.WriteLine("Written by Jordan Sample <jordan.sample@author.example>");
            // use try-catch to collect unexpected errors
            try
            {
                // Set by any failed load step. Every later step checks it, so the run skips
                // straight to the final Done message without making further changes.
                bool stopProcess = false; // indicates whether to stop the program

                // start vars
                bool executed = false; // indicates whether the action was performed
                // Compared with the level each action reports. A message is written only when this
                // value is at least the message's level, so a higher setting shows more detail.
                int verboseLevel = 0; // the verbose level currently set
                // This and message are out values shared by every create and move call. Each
                // iteration overwrites them before the verbose check reads them.
                int messageVerboseLevel = 0; // the verbose level based on the message
                string message = ""; // contains the messages in the onevent

                // These flags gate only the create and move phases. The lookup tables, the
                // computer list and the login IPs are built whatever the flags hold.
                bool handleComputers = false;
                bool handleUsers = false;
                bool handleSitesAndSubnets = false;
                bool handleOU = false;
                // Passed to every create and move call. Whichever value is passed, a true result
                // from the call is counted toward maxChanges.
                bool forReal = false; // Should the changes be made or not
                // Used only as the second argument to GetComputers.
                bool includeServers = false; // Should servers also be included

                // set up the config
                string serverDNS = ""; // only machines with this DNS suffix will be handled
                string domainNetBIOS = ""; // location/domain name
                string domainDN = ""; // LDAP name of domain
                string domainFQDN = ""; // dot name of domain
                string connectionUserName = ""; // username used to connect to the DC
                string connectionPassword = ""; // password used to connect to the DC
                // One budget shared by the OU, site, subnet, user and computer phases, checked
                // before each call. With the value 0, no call is made and every item logs the
                // MaxChanges message, because changesMade < 0 is never true.
                int maxChanges = 0; // max changes per run
                int changesMade = 0; // changes made
                // Gathers the connection settings once, so that every ActiveDirectory call uses
                // the same domain and credentials.
                ITtelligence.Models.DomainInfo domainInfo = new ITtelligence.Models.DomainInfo();

                // set up the data collections
                Dictionary<string, string> computerList = new Dictionary<string, string>(); // list of all the computers
                // Keyed by the map's subnet text in address/mask form, with field 2 of the map
                // line (the computer OU) as the value. When a subnet appears on several lines, the
                // first line wins.
                Dictionary<string, string> subnetCompList = new Dictionary<string, string>(); // list of all computer subnets
                // Built from the login text of the loaded computers, so a user with no parseable
                // login on any of them is never considered for a move.
                Dictionary<string, string> userLoginIPs = new Dictionary<string, string>(); // <username, login IP> list for users
                // Maps the site name to field 3 of the map line. Only the first line seen for each
                // site counts, and later lines for the same site are ignored.
                Dictionary<string, string> siteUserLocations = new Dictionary<string, string>(); // <site, location> list for user locations
                // Holds both the computer OU column and the user location column, so the OU phase
                // creates the targets of both move phases.
                Dictionary<string, string> OUs = new Dictionary<string, string>(); // ou list
                Dictionary<string, string> subnetSiteList = new Dictionary<string, string>(); // list of subnets and sites
                List<string> siteList = new List<string>(); // list of sites
                List<string> subnetConfig = new List<string>(); // list of subnets
                // Matched by case-insensitive suffix against each user's full DN. The computer
                // list below is matched the same way against a computer's current OU.
                List<string> userExcludedDNs = new List<string>(); // user excluded containers
                List<string> computerExcludedDNs = new List<string>(); // computer excluded containers

                // load the config values
                try
                {
                    LogAndDisplayActionResult("Config File", "Loading");

                    // Each entry is one map line with exactly four '|'-separated fields: subnet as
                    // address/mask, site, computer OU and user location. Every Helpers method
                    // drops lines with any other field count.
                    subnetConfig = Config.GetMultiValue("NetworkSubnets");
                    userExcludedDNs = Config.GetMultiValue("UserExcludedDNs");
                    computerExcludedDNs = Config.GetMultiValue("ComputerExcludedDNs");
                    handleComputers = (bool)Config.GetValue("moveComputers", false, Config.ConfigValueType.Bool);
                    handleUsers = (bool)Config.GetValue("moveUsers", false, Config.ConfigValueType.Bool);
                    handleSitesAndSubnets = (bool)Config.GetValue("createSitesAndSubnets", false, Config.ConfigValueType.Bool);
                    handleOU = (bool)Config.GetValue("createOUs", false, Config.ConfigValueType.Bool);
                    forReal = (bool)Config.GetValue("forReal", false, Config.ConfigValueType.Bool);
                    includeServers = (bool)Config.GetValue("includeServers", false, Config.ConfigValueType.Bool);
                    serverDNS = (string)Config.GetValue("serverDNS", "", Config.ConfigValueType.String);
                    domainNetBIOS = (string)Config.GetValue("domainNetBIOS", "", Config.ConfigValueType.String);
                    domainDN = (string)Config.GetValue("domainDN", "", Config.ConfigValueType.String);
                    domainFQDN = (string)Config.GetValue("domainFQDN", "", Config.ConfigValueType.String);
                    connectionUserName = (string)Config.GetValue("connectionUserName", "", Config.ConfigValueType.String);
                    connectionPassword = (string)Config.GetValue("connectionPassword", "", Config.ConfigValueType.String, "YOUR_PASSWORD_DECRYPTION_KEY");
                    maxChanges = (int)Config.GetValue("maxChanges", 0, Config.ConfigValueType.Int);
                    verboseLevel = (int)Config.GetValue("verboseLevel", 0, Config.ConfigValueType.Int);
                    // Read last of the settings, so the Loaded message below is the first one that
                    // can also reach the file.
                    _logFile = (string)Config.GetValue("logFile", "", Config.ConfigValueType.String);

                    // Filled only when every read before it succeeded. Otherwise stopProcess keeps
                    // all later code from using it.
                    domainInfo.NetBIOS = domainNetBIOS;
                    domainInfo.DN = domainDN;
                    domainInfo.FQDN = domainFQDN;
                    domainInfo.UserName = connectionUserName;
                    domainInfo.Password = connectionPassword;

                    LogAndDisplayActionResult("Config File", "Loaded");
                    LogAndDisplayActionResult("AutoAD", "Starting");
                }
                catch
                {
                    // A failed read leaves the remaining settings at their initial values, which
                    // is why the whole run stops instead of going on with partial config.
                    stopProcess = true; 
                    LogAndDisplayActionResult("Config File", "Unable to load");
                }

                // Load subnets
                if (stopProcess == false)
                {
                    try
                    {
                        LogAndDisplayActionResult("Subnets for Computers", "Loading");
                        // The map is already in memory, so this step and the other table loads
                        // fail only on an unexpected error, not on a malformed line.
                        subnetCompList = Helpers.GetSubnetsForComputers(subnetConfig);
                        LogAndDisplayActionResult("Subnets for Computers", "Loaded");
                    }
                    catch
                    {
                        stopProcess = true; 
                        LogAndDisplayActionResult("Subnets for Computers", "Unable to load");
                    }
                }
                // get the user locations
                if (stopProcess == false)
                {
                    try
                    {
                        LogAndDisplayActionResult("Sites with User Locations", "Loading");
                        siteUserLocations = Helpers.GetSiteUserLocations(subnetConfig);
                        LogAndDisplayActionResult("Sites with User Locations", "Loaded");
                    }
                    catch
                    {
                        stopProcess = true; 
                        LogAndDisplayActionResult("Sites with User Locations", "Unable to load");
                    }
                }
                // Load OUs
                if (stopProcess == false)
                {
                    try
                    {
                        LogAndDisplayActionResult("Organizational Units", "Loading");
                        // For the same example line, this yields two entries, OU=PCs,DC=x and
                        // OU=Staff,DC=x, each keyed by its own text. Repeats across lines collapse
                        // to one entry.
                        OUs = Helpers.GetOUs(subnetConfig);
                        LogAndDisplayActionResult("Organizational Units", "Loaded");
                    }
                    catch
                    {
                        stopProcess = true; 
                        LogAndDisplayActionResult("Organizational Units", "Unable to load");
                    }
                }
                // create OUs
                if (handleOU)
                {
                    // Runs before the site, subnet and move phases, so the target OUs exist by the
                    // time computers and users are moved.
                    if (stopProcess == false)
                    {
                        LogAndDisplayActionResult("Organizational Units", "Creating");
                        foreach (KeyValuePair<string,string> ou in OUs)
                        {
                            // Once the budget is used up, each remaining OU gets the limit message
                            // without any call being made.
                            if (changesMade < maxChanges)
                            {
                                // This call has no local try. An exception here reaches the outer
                                // catch, which prints it and ends the run at the Done message.
                                executed = ITtelligence.ActiveDirectory.CreateOU(domainInfo, forReal, ou.Value, out message, out messageVerboseLevel);
                                if (executed)
                                {
                                    changesMade++;
                                }
                            }
                            else
                            {
                                executed = false;
                                message = "Organizational Unit " + ou.Value + " was not created. MaxChanges limit reached";
                                messageVerboseLevel = 0;
                            }
                            // The limit messages are set to level 0, so they show whenever
                            // verboseLevel is 0 or more.
                            if (verboseLevel >= messageVerboseLevel)
                            {
                                LogAndDisplayActionResult("Create OU", message);
                            }
                        }
                        LogAndDisplayActionResult("Organizational Units", "Created");
                    }
                }
                // Load sites
                if (stopProcess == false)
                {
                    try
                    {
                        LogAndDisplayActionResult("Sites", "Loading");
                        // Site names pass through SiteSafeName, the same transform
                        // GetSubnetsWithSites applies, so the sites created here carry the names
                        // the subnets are later attached to.
                        siteList = Helpers.GetSites(subnetConfig);
                        LogAndDisplayActionResult("Sites", "Loaded");
                    }
                    catch
                    {
                        stopProcess = true; 
                        LogAndDisplayActionResult("Sites", "Unable to load");
                    }
                }
                // Load subnetSiteList
                if (stopProcess == false)
                {
                    try
                    {
                        LogAndDisplayActionResult("Subnets with Sites", "Loading");
                        subnetSiteList = Helpers.GetSubnetsWithSites(subnetConfig);
                        LogAndDisplayActionResult("Subnets with Sites", "Loaded");
                    }
                    catch
                    {
                        stopProcess = true; 
                        LogAndDisplayActionResult("Subnets with Sites", "Unable to load");
                    }
                }
                // create the sites
                if (handleSitesAndSubnets)
                {
                    // Sites are created before subnets, because each subnet is created with its
                    // site's name.
                    if (stopProcess == false)
                    {
                        LogAndDisplayActionResult("Sites", "Creating");
                        foreach (string siteName in siteList)
                        {
                            if (changesMade < maxChanges)
                            {
                                executed = ITtelligence.ActiveDirectory.CreateSite(domainInfo, forReal, siteName, out message, out messageVerboseLevel);
                                if (executed)
                                {
                                    changesMade++;
                                }
                            }
                            else
                            {
                                executed = false;
                                message = "Site " + siteName + " was not created. MaxChanges limit reached";
                                messageVerboseLevel = 0;
                            }
                            if (verboseLevel >= messageVerboseLevel)
                            {
                                LogAndDisplayActionResult("Create Site", message);
                            }
                        }     
                        LogAndDisplayActionResult("Sites", "Created");
                    }
                }
                // create the subnets
                if (handleSitesAndSubnets)
                {
                    if (stopProcess == false)
                    {
                        LogAndDisplayActionResult("Subnets", "Creating");
                        foreach (KeyValuePair<string, string> subnet in subnetSiteList)
                        {
                            if (changesMade < maxChanges)
                            {
                                // The site name is passed before the address/mask text, which is
                                // the reverse of the dictionary's key/value order.
                                executed = ITtelligence.ActiveDirectory.CreateSubnet(domainInfo, forReal, subnet.Value, subnet.Key, out message, out messageVerboseLevel);
                                if (executed)
                                {
                                    changesMade++;
                                }
                            }
                            else
                            {
                                executed = false;
                                message = "Subnet " + subnet.Key + " in site " + subnet.Value + " was not created. MaxChanges limit reached";
                                messageVerboseLevel = 0;
                            }
                            if (verboseLevel >= messageVerboseLevel)
                            {
                                LogAndDisplayActionResult("Create Subnet", message);
                            }
                        }   
                        LogAndDisplayActionResult("Subnets", "Created");
                    }
                }
                // Load computers
                if (stopProcess == false)
                {
                    try
                    {
                        LogAndDisplayActionResult("Computers", "Loading");
                        // This result feeds both move phases: the user phase through each value's
                        // login text, and the computer phase through its DNS name and current OU.
                        computerList = ITtelligence.ActiveDirectory.GetComputers(domainInfo, includeServers);
                        LogAndDisplayActionResult("Computers", "Loaded");
                    }
                    catch
                    {
                        stopProcess = true; 
                        LogAndDisplayActionResult("Computers", "Unable to load");
                    }
                }
                // get the users list
                if (stopProcess == false)
                {
                    try
                    {
                        LogAndDisplayActionResult("Users with Sites", "Loading");
                        // A computer whose entries cannot be parsed is skipped inside
                        // GetUserLoginIPs, so this step fails only on an unexpected error.
                        userLoginIPs = Helpers.GetUserLoginIPs(computerList);
                        LogAndDisplayActionResult("Users with Sites", "Loaded");
                    }
                    catch
                    {
                        stopProcess = true; 
                        LogAndDisplayActionResult("Users with Sites", "Unable to load");
                    }
                }
                // move the user objects
                if (stopProcess == false)
                {
                    // Users are handled before computers. Both draw on the same budget, so when
                    // maxChanges is tight, user moves use it up first.
                    if (handleUsers)
                    {
                        LogAndDisplayActionResult("Users", "Moving");
                        foreach (KeyValuePair<string,string> user in userLoginIPs)
                        {
                            // find the site whose subnet holds the login IP
                            string site = "";
                            foreach (KeyValuePair<string, string> subnetSite in subnetSiteList)
                            {
                                // The site == "" test keeps the first subnet that holds the IP,
                                // and later matches are checked but ignored. The key must contain
                                // '/'. A key without it throws, and the outer catch ends the run.
                                if (site == "" && ITtelligence.Networks.IsIPAddressInSubnet(user.Value, subnetSite.Key.Split('/')[0], subnetSite.Key.Split('/')[1]))
                                {
                                    site = subnetSite.Value;
                                }
                            }
                            // check the location
                            if (siteUserLocations.ContainsKey(site))
                            {
                                // move the user
                                if (changesMade < maxChanges)
                                {
                                    // check if the user is allowed to be changed
                                    // get the userdn
                                    string userdn = ITtelligence.ActiveDirectory.GetObjectDn(user.Key, domainInfo);
                                    // The check uses the user's full DN, so an excluded entry such
                                    // as OU=Admins,DC=x protects every account beneath it. DNs
                                    // containing Domain Controllers or Builtin are always refused.
                                    if (Helpers.AllowedToChange(userdn, userExcludedDNs))
                                    {
                                        // The target is field 3 of the first map line for this
                                        // site, taken from siteUserLocations.
                                        executed = ITtelligence.ActiveDirectory.MoveUser(domainInfo, forReal, user.Key, siteUserLocations[site], out message, out messageVerboseLevel);
                                        if (executed)
                                        {
                                            changesMade++;
                                        }
                                    }
                                    else
                                    {
                                        executed = false;
                                        message = "User " + user.Key + " was not moved. Not allowed\t" + userdn + "\t" + siteUserLocations[site];
                                        messageVerboseLevel = 0;
                                    }
                                }
                                else
                                {
                                    executed = false;
                                    message = "User " + user.Key + " was not created. MaxChanges limit reached";
                                    messageVerboseLevel = 0;
                                }
                                // display it
                                if (verboseLevel >= messageVerboseLevel)
                                {
                                    LogAndDisplayActionResult("Move User", message);
                                }
                            }
                        }
                        LogAndDisplayActionResult("Users", "Moved");
                    }
                    // Computers move after users, using whatever budget remains after the earlier
                    // phases.
                    if (handleComputers)
                    {
                        // start moving the objects
                        LogAndDisplayActionResult("Computers", "Moving");

                        
                        // Move the computer objects
                        foreach (KeyValuePair<string, string> computer in computerList)
                        {
                            // get the computer hostname
                            string computerName = computer.Key;
                            // Computer values are '|'-separated: DNS name, current OU, own DN,
                            // and the login text.
                            string[] computerInfo = computer.Value.Split('|');
                            string computerDNSName = computerInfo[0];

                            // get the ip address of the computer
                            if (computerDNSName == "")
                            {
                                // A computer without a DNS name falls back to its key plus the
                                // domain; for example, PC01 and corp.example become
                                // PC01.corp.example.
                                computerDNSName = computerName + "." + domainFQDN;
                            }
                            // serverDNS is passed as the first argument. The returned text is what
                            // gets tested against each subnet.
                            string computerIP = ITtelligence.Networks.GetIP(serverDNS, computerDNSName);
                            // A blank result skips the computer without logging any message.
                            if (computerIP.Trim().Length > 0)
                            {
                                // The first subnet of the map that holds the address decides
                                // the OU, so a computer is moved once at most.
                                foreach (KeyValuePair<string, string> subnetcomp in subnetCompList)
                                {
                                    // get the subnet and subnet mask
                                    string subnet = subnetcomp.Key.Split('/')[0];
                                    // Splitting on '/' requires every key to be in address/mask
                                    // form. A key without '/' throws here, and the outer catch
                                    // ends the run.
                                    string subnetMask = subnetcomp.Key.Split('/')[1];
                                    // get the correct ou to put the computer in
                                    if (ITtelligence.Networks.IsIPAddressInSubnet(computerIP, subnet, subnetMask))
                                    {
                                        // move the computer
                                        string computerOU = computerInfo[1];
                                        
                                        string correctOU = subnetcomp.Value;
                                        // This is an exact, case-sensitive text comparison. A
                                        // computer already in its target OU is not moved, not
                                        // counted and not logged.
                                        if (computerOU != correctOU)
                                        {
                                            // move the computer according to its subnet
                                            // check if it is allowed to move
                                            if (changesMade < maxChanges)
                                            {
                                                // Unlike the user check, this tests the computer's
                                                // current OU rather than its own DN. An excluded
                                                // entry therefore has to be a suffix of the OU text.
                                                if (Helpers.AllowedToChange(computerOU, computerExcludedDNs))
                                                {
                                                    executed = ITtelligence.ActiveDirectory.MoveComputer(domainInfo, forReal, computerName, correctOU, out message, out messageVerboseLevel);
                                                    if (executed)
                                                    {
                                                        changesMade++;
                                                    }
                                                }
                                                else
                                                {
                                                    executed = false;
                                                    message = "Computer " + computerName + " was not moved. Not allowed\t" + computerOU + "\t" + correctOU;
                                                    messageVerboseLevel = 0;
                                                }
                                                
                                            }
                                            else
                                            {
                                                executed = false;
                                                message = "Computer " + computerName + " was not created. MaxChanges limit reached";
                                                messageVerboseLevel = 0;
                                            }
                                            
                                            if (verboseLevel >= messageVerboseLevel)
                                            {
                                                LogAndDisplayActionResult("Move Computer", message);
                                            }
                                        }
                                        // The loop ends on the first matching subnet even when no
                                        // move was needed, so later subnets never override that
                                        // match.
                                        break;
                                    }
                                }
                            }
                        }
                        LogAndDisplayActionResult("Computers", "Moved");
                    }
                }
            }
            catch (Exception e)
            {
                // Newlines are removed so the error fits on one console line. The Done line still
                // follows.
                Console.WriteLine(e.Message.Replace(Environment.NewLine, ""));
            }
            LogAndDisplayActionResult("AutoAD", "Done");
            // Waits for a key so the console window stays open. In an unattended run, the program
            // does not exit until input arrives.
            Console.ReadKey();
        }

        /// <summary>
        /// Display the results of each action
        /// </summary>
        /// <param name="action"></param>
        /// <param name="text"></param>
        static void LogAndDisplayActionResult(string action, string text)
        {
            // Fields are separated by tabs. DateTime.Now is formatted with the current culture, so
            // the timestamp layout depends on the machine it runs on.
            string message = "<<< " + action + " >>>"+"\t" + DateTime.Now + "\t" + text;
            Console.WriteLine(message);
            try
            {
                // The file is opened in append mode and closed after each message, so lines
                // written before a crash are kept and later runs add to the same file.
                using (System.IO.StreamWriter file = new System.IO.StreamWriter(_logFile, true))
                {
                    file.WriteLine(message);
                }
            }
            catch
            {
                 // dont break this thing because of the logging
            }
            
        }
    }
}
