/*
 * Finds dormant or expired user accounts and dormant computer accounts in an Active Directory
 * domain, disables them, writes a delete date into their description, optionally moves them to a
 * holding OU, and deletes them once that date has passed. Execute runs a user pass and then a
 * computer pass, and each pass searches the whole domain with the configured credentials. For each
 * object, GetMetadata looks for the marker that SetMetadata wrote into description. With no
 * marker, the exclusion checks and DormantAge decide whether the object is disabled. With a marker
 * whose delete date has passed, the object is deleted. Because this state lives in the directory
 * itself, each run continues from what earlier runs recorded, while counters cap disables and
 * deletes per pass.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Globalization;
using System.Text;

namespace ADCleanup
{
	public class Library
	{
		#region Constant
		/// <summary>
		/// Bit flags of userAccountControl, declared as Int64 but cast to Int32 where used, because
		/// the attribute is read as Int32 and tested with &amp; or set with |.
		/// </summary>
		private const Int64 ADS_UF_SCRIPT = 0x00000001;
		private const Int64 ADS_UF_ACCOUNTDISABLE = 0x00000002;
		private const Int64 ADS_UF_HOMEDIR_REQUIRED = 0x00000008;
		private const Int64 ADS_UF_LOCKOUT = 0x00000010;
		private const Int64 ADS_UF_PASSWD_NOTREQD = 0x00000020;
		private const Int64 ADS_UF_PASSWD_CANT_CHANGE = 0x00000040;
		private const Int64 ADS_UF_ENCRYPTED_TEXT_PASSWORD_ALLOWED = 0x00000080;
		private const Int64 ADS_UF_TEMP_DUPLICATE_ACCOUNT = 0x00000100;
		private const Int64 ADS_UF_NORMAL_ACCOUNT = 0x00000200;
		private const Int64 ADS_UF_INTERDOMAIN_TRUST_ACCOUNT = 0x00000800;
		private const Int64 ADS_UF_WORKSTATION_TRUST_ACCOUNT = 0x00001000;
		private const Int64 ADS_UF_SERVER_TRUST_ACCOUNT = 0x00002000;
		private const Int64 ADS_UF_DONT_EXPIRE_PASSWD = 0x00010000;
		private const Int64 ADS_UF_MNS_LOGON_ACCOUNT = 0x00020000;
		private const Int64 ADS_UF_SMARTCARD_REQUIRED = 0x00040000;
		private const Int64 ADS_UF_TRUSTED_FOR_DELEGATION = 0x00080000;
		private const Int64 ADS_UF_NOT_DELEGATED = 0x00100000;
		private const Int64 ADS_UF_USE_DES_KEY_ONLY = 0x00200000;
		private const Int64 ADS_UF_DONT_REQUIRE_PREAUTH = 0x00400000;
		private const Int64 ADS_UF_PASSWORD_EXPIRED = 0x00800000;
		private const Int64 ADS_UF_TRUSTED_TO_AUTHENTICATE_FOR_DELEGATION = 0x01000000;
		#endregion

		#region Public Properties - Default
		public String domainFQDN;
		public String domainUserName;
		public String domainPassword;
		/// <summary>
		/// When a limit has been reached, verbose makes each further candidate log a "[NOT REAL]"
		/// message instead of being acted on.
		/// </summary>
		public Boolean verbose;
		#endregion

		#region Public Properties - Users
		public Boolean userCleanup;
		/// <summary>
		/// Excluded matches these entries case-insensitively, either as a suffix of the object's DN
		/// or as an exact group DN in memberOf.
		/// </summary>
		public List<String> userExcludedDNs;
		public Boolean userExcludePasswordNeverExpire;
		/// <summary>
		/// userDormantAge is the number of days since the newest activity date before a user is
		/// disabled, and userDeleteAfter is the number of days from disabling to the delete date;
		/// the two limits cap successful actions per run.
		/// </summary>
		public Int32 userDormantAge;
		public Int32 userDeleteAfter;
		public Int32 userDisableLimit;
		public Int32 userDeleteLimit;
		/// <summary>
		/// Either a bare DN or a full LDAP path; when it is empty, MoveObject leaves disabled users
		/// where they are.
		/// </summary>
		public String userDisabledOU;
		public Boolean userDisableExpired;
		public Boolean userPrivilegedCleanup;
		/// <summary>
		/// The prefix and suffix wrap a user's sAMAccountName to name the paired privileged
		/// account, for example prefix "adm-" and name "jsmith" give "adm-jsmith".
		/// </summary>
		public String userPrivilegedPrefix;
		public String userPrivilegedSuffix;
		#endregion

		#region Public Properties - Computers
		public Boolean computerCleanup;
		public List<String> computerExcludedDNs;
		/// <summary>
		/// When set, computers whose operatingSystem contains "server" in any case, or that have no
		/// operatingSystem value, are skipped.
		/// </summary>
		public Boolean computerExcludeServers;
		public Int32 computerDormantAge;
		public Int32 computerDeleteAfter;
		public Int32 computerDisableLimit;
		public Int32 computerDeleteLimit;
		public String computerDisabledOU;
		#endregion

		#region Public Methods
		/// <summary>
		/// The two passes are independent: an exception that escapes either pass is swallowed, and
		/// the other pass still runs if enabled.
		/// </summary>
		public void Execute()
		{
			#region Users - Cleanup
			// This domain entry is both the search root and the root that PrivilegedUser searches
			// for the paired account.
			if (this.userCleanup)
			{
				try
				{
					// Defaults
					DirectoryEntry domain = new DirectoryEntry("LDAP://" + this.domainFQDN, this.domainUserName, this.domainPassword);
					using (DirectorySearcher searcher = new DirectorySearcher())
					{
						searcher.SearchRoot = domain;
						// A nonzero PageSize turns on paged results, so domains with more objects
						// than the server's size limit are still returned in full.
						searcher.PageSize = 1000;
						searcher.Filter = "(&(objectCategory=person)(objectClass=user))";
						searcher.PropertiesToLoad.Add("memberOf");
						searcher.PropertiesToLoad.Add("distinguishedName");
						searcher.PropertiesToLoad.Add("description");
						searcher.PropertiesToLoad.Add("userAccountControl");
						searcher.PropertiesToLoad.Add("lastLogonTimestamp");
						searcher.PropertiesToLoad.Add("lastLogon");
						searcher.PropertiesToLoad.Add("pwdLastSet");
						searcher.PropertiesToLoad.Add("whenCreated");
						searcher.PropertiesToLoad.Add("accountExpires");
						searcher.PropertiesToLoad.Add("objectCategory");
						searcher.SearchScope = SearchScope.Subtree;
						SearchResultCollection searchResultCollection = searcher.FindAll();
						
						// Only actions that commit successfully are counted, so failures do not
						// use up the limits.
						Int32 disabled = 0;
						Int32 deleted = 0;
						foreach (SearchResult searchResult in searchResultCollection)
						{
							try
							{
								// Read Properties
								String distinguishedName = "";
								if (searchResult.Properties.Contains("distinguishedName"))
								{
									distinguishedName = searchResult.Properties["distinguishedName"][0].ToString();
								}
								// Int32.MinValue is used when the attribute is missing, and
								// MinValue & 0x10000 is 0, so such a user is never skipped as
								// password-never-expires.
								Int32 userAccountControl = Int32.MinValue;
								if (searchResult.Properties.Contains("userAccountControl"))
								{
									userAccountControl = Convert.ToInt32(searchResult.Properties["userAccountControl"][0]);
								}
								
								// Get Metadata
								DirectoryEntry userEntry = searchResult.GetDirectoryEntry();
								// A null result means no readable marker, so the object is treated
								// as not yet disabled by this tool.
								Metadata metadata;
								this.GetMetadata(userEntry, out metadata);
								
								// Disable
								if (metadata == null)
								{
									// Is Password Never Expires Excluded
									if (this.userExcludePasswordNeverExpire && Convert.ToBoolean(userAccountControl & (Int32)Library.ADS_UF_DONT_EXPIRE_PASSWD))
									{
										continue;
									}
									
									// Is User Excluded
									if (this.Excluded(userEntry, this.userExcludedDNs))
									{
										continue;
									}
									
									// Check Dormant or Expired
									Int32 age = this.DormantAge(searchResult);
									// A user is kept unless it is expired with userDisableExpired
									// on, or is at least userDormantAge days old. For example,
									// with a limit of 90, a user last active 30 days ago and not
									// expired is skipped, but the same user after expiry is
									// disabled. DormantAge returns -1 on error, which keeps the
									// user unless it is expired.
									if (!(this.UserHasExpired(searchResult) && this.userDisableExpired) &&
										age < this.userDormantAge)
									{
										continue;
									}
									
									// Disable
									if (disabled < this.userDisableLimit)
									{
										// The marker is written only after the disable commits,
										// and once it exists later runs send this user to the
										// delete branch instead.
										if (this.DisableObject(userEntry))
										{
											// Update Profile
											disabled++;
											// With userDeleteAfter = 30, DeleteOn is 30 days from
											// now; only the date part survives, because
											// SetMetadata stores both dates with
											// ToShortDateString.
											this.SetMetadata(userEntry, new Metadata()
											                      {
											                      	DisabledOn = DateTime.Now,
											                      	DeleteOn = DateTime.Now.AddDays(this.userDeleteAfter)
											                      });
											// Show Message
											this.ShowMessage("Disabled user '" + distinguishedName + "'");
											
											// Move Disabled
											String oldParentDN;
											if (this.MoveObject(userEntry, this.userDisabledOU, out oldParentDN))
											{
												this.ShowMessage("Moved user '" + distinguishedName + "' from '" + oldParentDN + "' to '" + this.userDisabledOU + "'");
											}
										}
										
										// Privileged User
										DirectoryEntry privilegedUser = this.PrivilegedUser(domain, userEntry, this.userPrivilegedPrefix, this.userPrivilegedSuffix);
										// The paired account is looked up even if the main disable
										// failed, and it is not counted toward disabledLimit.
										if (this.userPrivilegedCleanup &&
											privilegedUser != null &&
											this.DisableObject(privilegedUser))
										{
											// Read Properties
											String privilegedUserDN = "";
											if (!String.IsNullOrEmpty(privilegedUser.Properties["distinguishedName"][0].ToString()))
											{
												privilegedUserDN = privilegedUser.Properties["distinguishedName"][0].ToString();
											}

											// Update Profile
											this.SetMetadata(privilegedUser, new Metadata()
											                      {
											                      	DisabledOn = DateTime.Now,
											                      	DeleteOn = DateTime.Now.AddDays(this.userDeleteAfter)
											                      });
											// Show Message
											this.ShowMessage("Disabled user '" + privilegedUserDN + "'");
											
											// Move Disabled
											String oldParentDN;
											if (this.MoveObject(privilegedUser, this.userDisabledOU, out oldParentDN))
											{
												this.ShowMessage("Moved user '" + privilegedUserDN + "' from '" + oldParentDN + "' to '" + this.userDisabledOU + "'");
											}
										}
									}
									else if (this.verbose)
									{
										this.ShowMessage("[NOT REAL] Disabled user '" + distinguishedName + "'");
									}
								}
								else if (DateTime.Now > metadata.DeleteOn)
								{
									// Delete
									if (deleted < this.userDeleteLimit)
									{
										// This branch is reached only once the stored delete date
										// has passed; objects whose marker is not yet due are left
										// untouched.
										if (this.DeleteObject(userEntry))
										{
											deleted++;
											this.ShowMessage("Deleted user '" + distinguishedName + "'");

											// User Privileged
											DirectoryEntry privilegedUser = this.PrivilegedUser(domain, userEntry, this.userPrivilegedPrefix, this.userPrivilegedSuffix);
											// Read Properties, while the privileged user still exists
											String privilegedUserDN = "";
											if (privilegedUser != null && !String.IsNullOrEmpty(privilegedUser.Properties["distinguishedName"][0].ToString()))
											{
												privilegedUserDN = privilegedUser.Properties["distinguishedName"][0].ToString();
											}
											// The paired account is deleted without checking its
											// own marker, and it is not counted toward
											// userDeleteLimit.
											if (this.userPrivilegedCleanup &&
												privilegedUser != null &&
												this.DeleteObject(privilegedUser))
											{
												// Show Message
												this.ShowMessage("Deleted user '" + privilegedUserDN + "'");
											}
										}
									}
									else if (this.verbose)
									{
										this.ShowMessage("[NOT REAL] Deleted user '" + distinguishedName + "'");
									}
								}
							}
							catch
							{
								// Skip
							}
						}
						// Releases the result set from FindAll after both the loop and per-object
						// failures, which are caught inside the loop.
						searchResultCollection.Dispose();
					}
				}
				catch {
					// Skip
				}
			}
			#endregion
			
			#region Computers - Cleanup
			if (this.computerCleanup)
			{
				try
				{
					// Defaults
					DirectoryEntry domain = new DirectoryEntry("LDAP://" + this.domainFQDN, this.domainUserName, this.domainPassword);
					using (DirectorySearcher searcher = new DirectorySearcher())
					{
						searcher.SearchRoot = domain;
						searcher.PageSize = 1000;
						// The computer pass never looks at account expiry and has no privileged
						// pairing; the rest mirrors the user pass.
						searcher.Filter = "(objectCategory=computer)";
						searcher.PropertiesToLoad.Add("memberOf");
						searcher.PropertiesToLoad.Add("distinguishedName");
						searcher.PropertiesToLoad.Add("description");
						searcher.PropertiesToLoad.Add("userAccountControl");
						searcher.PropertiesToLoad.Add("lastLogonTimestamp");
						searcher.PropertiesToLoad.Add("lastLogon");
						searcher.PropertiesToLoad.Add("pwdLastSet");
						searcher.PropertiesToLoad.Add("whenCreated");
						searcher.PropertiesToLoad.Add("operatingSystem");
						searcher.PropertiesToLoad.Add("objectCategory");
						searcher.SearchScope = SearchScope.Subtree;
						SearchResultCollection searchResultCollection = searcher.FindAll();
						
						Int32 disabled = 0;
						Int32 deleted = 0;
						foreach (SearchResult searchResult in searchResultCollection)
						{
							try
							{
								// Read Properties
								String distinguishedName = "";
								if(searchResult.Properties.Contains("distinguishedName"))
								{
									distinguishedName = searchResult.Properties["distinguishedName"][0].ToString();
								}
								// Defaults to an empty string, so a computer without
								// operatingSystem counts as a server when computerExcludeServers
								// is set.
								String operatingSystem = "";
								if(searchResult.Properties.Contains("operatingSystem"))
								{
									operatingSystem = searchResult.Properties["operatingSystem"][0].ToString();
								}
								
								// Get Metadata
								DirectoryEntry computerEntry = searchResult.GetDirectoryEntry();
								Metadata metadata;
								this.GetMetadata(computerEntry, out metadata);
								
								// Disable
								if (metadata == null)
								{
									// Is Server Excluded
									if (this.computerExcludeServers && (operatingSystem.ToLower().Contains("server") || operatingSystem == ""))
									{
										continue;
									}

									// Is Computer Excluded
									if (this.Excluded(computerEntry, this.computerExcludedDNs))
									{
										continue;
									}
									
									// Check Dormant
									Int32 age = this.DormantAge(searchResult);
									// As with users, a -1 from DormantAge always keeps the
									// computer.
									if (age < this.computerDormantAge)
									{
										continue;
									}
									
									// Disable
									if (disabled < this.computerDisableLimit)
									{
										if (this.DisableObject(computerEntry))
										{
											// Update Profile
											disabled++;
											this.SetMetadata(computerEntry, new Metadata()
											                          {
											                          	DisabledOn = DateTime.Now,
											                          	DeleteOn = DateTime.Now.AddDays(this.computerDeleteAfter)
											                          });
											// Show Message
											this.ShowMessage("Disabled computer '" + distinguishedName + "'");
											
											// Move Disabled
											String oldParentDN;
											if (this.MoveObject(computerEntry, this.computerDisabledOU, out oldParentDN))
											{
												this.ShowMessage("Moved computer '" + distinguishedName + "' from '" + oldParentDN + "' to '" + this.computerDisabledOU + "'");
											}
										}
									}
									else if (this.verbose)
									{
										this.ShowMessage("[NOT REAL] Disabled computer '" + distinguishedName + "'");
									}
								}
								else if (DateTime.Now > metadata.DeleteOn)
								{
									// Delete
									if (deleted < this.computerDeleteLimit)
									{
										if (this.DeleteObject(computerEntry))
										{
											deleted++;
											this.ShowMessage("Deleted computer '" + distinguishedName + "'");
										}
									}
									else if (this.verbose)
									{
										this.ShowMessage("[NOT REAL] Deleted computer '" + distinguishedName + "'");
									}
								}
							}
							catch
							{
								// Skip
							}
						}
						searchResultCollection.Dispose();
					}
				}
				catch {
					// Skip
				}
			}
			#endregion
		}
		#endregion
		
		#region Private Methods
		/// <summary>
		/// Returns true if the object's DN ends with any excluded entry (the entry itself or
		/// anything under that container), or if any group in memberOf equals an entry. For
		/// example, "CN=PC1,OU=Labs,DC=example,DC=com" is excluded by "OU=Labs,DC=example,DC=com".
		/// Empty entries never match.
		/// </summary>
		private Boolean Excluded(DirectoryEntry UserOrComputer, List<String> ExcludedDNs)
		{
			String distinguishedName = "";
			if (!String.IsNullOrEmpty(UserOrComputer.Properties["distinguishedName"][0].ToString()))
			{
				distinguishedName = UserOrComputer.Properties["distinguishedName"][0].ToString();
			}
			
			foreach (String excludedDN in ExcludedDNs)
			{
				if (distinguishedName.ToLower().EndsWith(excludedDN.ToLower()) &&
				    excludedDN != "")
				{
					return true;
				}
			}
			
			PropertyValueCollection memberOf = UserOrComputer.Properties["memberOf"];
			// Group membership is read from the DirectoryEntry rather than the search result, one
			// group DN per value.
			foreach (String memberOfDN in memberOf)
			{
				foreach (String excludedDN in ExcludedDNs)
				{
					if (memberOfDN.ToLower() == excludedDN.ToLower() &&
					    excludedDN != "")
					{
						return true;
					}
				}
			}
			return false;
		}
		
		/// <summary>
		/// Searches the domain for the person whose sAMAccountName is Prefix + this user's
		/// sAMAccountName + Suffix. It returns null when nothing matches, because FindOne gives
		/// null and the dereference is caught, or when any other error occurs.
		/// </summary>
		private DirectoryEntry PrivilegedUser(DirectoryEntry Domain, DirectoryEntry User, String Prefix, String Suffix)
		{
			try
			{
				String samAccountName = "";
				if (!String.IsNullOrEmpty(User.Properties["samAccountName"][0].ToString()))
				{
					samAccountName = User.Properties["samAccountName"][0].ToString();
				}
				
				// The searcher is not disposed: under Mono that closes the connection of the entry that
				// it returns.
				DirectorySearcher searcher = new DirectorySearcher();
				{
					searcher.SearchRoot = Domain;
					searcher.PageSize = 1000;
					// The combined name is escaped so that characters such as '*' or '(' match
					// literally. Only the account whose sAMAccountName is that name matches.
					searcher.Filter = string.Format("(&(objectCategory=person)(sAMAccountName={0}))", Library.EscapeLdapFilter(string.Format("{0}" + samAccountName + "{1}", Prefix, Suffix)));
					searcher.PropertiesToLoad.Add("memberOf");
					searcher.PropertiesToLoad.Add("distinguishedName");
					searcher.PropertiesToLoad.Add("description");
					searcher.PropertiesToLoad.Add("userAccountControl");
					searcher.PropertiesToLoad.Add("lastLogonTimestamp");
					searcher.PropertiesToLoad.Add("lastLogon");
					searcher.PropertiesToLoad.Add("pwdLastSet");
					searcher.PropertiesToLoad.Add("whenCreated");
					searcher.PropertiesToLoad.Add("operatingSystem");
					searcher.SearchScope = SearchScope.Subtree;
					SearchResult privilegedSearchResult = searcher.FindOne();
					return privilegedSearchResult.GetDirectoryEntry();
				}
			}
			catch {
				// Skip
			}
			return null;
		}
		
		/// <summary>
		/// Replaces the five characters that are special in LDAP filters with a backslash and two
		/// hex digits, for example "a*b" becomes "a\2ab"; null returns "".
		/// </summary>
		private static String EscapeLdapFilter(String Value)
		{
			if (String.IsNullOrEmpty(Value))
			{
				return Value ?? "";
			}
			
			StringBuilder builder = new StringBuilder();
			foreach (Char character in Value)
			{
				switch (character)
				{
					case '\\':
						builder.Append("\\5c");
						break;
					case '*':
						builder.Append("\\2a");
						break;
					case '(':
						builder.Append("\\28");
						break;
					case ')':
						builder.Append("\\29");
						break;
					case '\0':
						builder.Append("\\00");
						break;
					default:
						builder.Append(character);
						break;
				}
			}
			return builder.ToString();
		}
		
		/// <summary>
		/// accountExpires counts 100-ns ticks from 1601. A value of 0 returns false, and the Int64
		/// maximum used for no expiry makes AddTicks throw, which is caught and returns false. For
		/// example, 864000000000 ticks is one day, giving 1601-01-02, which is in the past, so the
		/// method returns true.
		/// </summary>
		private Boolean UserHasExpired(SearchResult User)
		{
			DateTime accountExpires = DateTime.MinValue;
			if (User.Properties.Contains("accountExpires"))
			{
				try
				{
					Int64 value = Int64.MaxValue;
					if (Int64.TryParse(User.Properties["accountExpires"][0].ToString(), out value))
					{
						if (value != 0)
						{
							accountExpires = new DateTime(1601, 1, 1).AddTicks(value);
							if (accountExpires < DateTime.Now)
							{
								return true;
							}
						}
					}
				}
				catch
				{
					// Skip
				}
			}
			return false;
		}
		
		/// <summary>
		/// Returns the whole days since the newest of four dates, and a missing attribute stays
		/// MinValue and cannot win. For example, a lastLogonTimestamp 100 days ago and a pwdLastSet
		/// 40 days ago give 40. With none of the four present, the age is very large, and any error
		/// gives -1.
		/// </summary>
		private Int32 DormantAge(SearchResult UserOrComputer)
		{
			try
			{
				DateTime lastLogonTimestamp = DateTime.MinValue;
				if (UserOrComputer.Properties.Contains("lastLogonTimestamp"))
				{
					// FromFileTime converts the file-time value to local time, matching
					// DateTime.Now below.
					lastLogonTimestamp = DateTime.FromFileTime(Convert.ToInt64(UserOrComputer.Properties["lastLogonTimestamp"][0]));
				}

				DateTime lastLogon = DateTime.MinValue;
				if (UserOrComputer.Properties.Contains("lastLogon"))
				{
					lastLogon = DateTime.FromFileTime(Convert.ToInt64(UserOrComputer.Properties["lastLogon"][0]));
				}
				
				DateTime pwdLastSet = DateTime.MinValue;
				if (UserOrComputer.Properties.Contains("pwdLastSet"))
				{
					pwdLastSet = DateTime.FromFileTime(Convert.ToInt64(UserOrComputer.Properties["pwdLastSet"][0]));
				}
				
				DateTime whenCreated = DateTime.MinValue;
				if (UserOrComputer.Properties.Contains("whenCreated"))
				{
					try
					{
						// The directory may give it as generalized time, in UTC.
						String created = UserOrComputer.Properties["whenCreated"][0].ToString();
						// If the exact parse fails, it leaves whenCreated at MinValue; if
						// DateTime.Parse then also throws, the catch keeps MinValue, so creation
						// time simply does not count.
						if (!DateTime.TryParseExact(created, "yyyyMMddHHmmss.0Z", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out whenCreated))
						{
							whenCreated = DateTime.Parse(created);
						}
					} catch {
						// Skip
					}
				}
				
				DateTime newestDate = DateTime.MinValue;
				if (lastLogonTimestamp > newestDate)
				{
					newestDate = lastLogonTimestamp;
				}
				if (lastLogon > newestDate)
				{
					newestDate = lastLogon;
				}
				if (pwdLastSet > newestDate)
				{
					newestDate = pwdLastSet;
				}
				if (whenCreated > newestDate)
				{
					newestDate = whenCreated;
				}
				// .Days truncates, so 89.9 days count as 89.
				return (DateTime.Now - newestDate).Days;
			}
			catch
			{
				// Skip
				return -1;
			}
		}
		
		/// <summary>
		/// Sets the disable bit while keeping the other flags, for example 512 | 2 = 514, and
		/// commits. It returns false if any read or the commit throws, including when
		/// objectCategory has no value.
		/// </summary>
		private Boolean DisableObject(DirectoryEntry UserOrComputer)
		{
			try
			{
				String objectCategory = UserOrComputer.Properties["objectCategory"].Value.ToString();
				Int32 userAccountControl = Convert.ToInt32(UserOrComputer.Properties["userAccountControl"].Value);

				// Keep the other flags, add the Disabled Flag
				UserOrComputer.Properties["userAccountControl"].Value = (userAccountControl | (Int32)Library.ADS_UF_ACCOUNTDISABLE).ToString();
				UserOrComputer.CommitChanges();
				
				return true;
			}
			catch
			{
				// Skip
				return false;
			}
		}
		
		/// <summary>
		/// Direct children are removed first, because the directory refuses to remove an object
		/// that still has children through its parent. Any failure returns false, and the caller
		/// then neither counts nor logs the deletion.
		/// </summary>
		private Boolean DeleteObject(DirectoryEntry UserOrComputer)
		{
			try
			{
				DirectoryEntries entries = UserOrComputer.Parent.Children;
				foreach (DirectoryEntry entry in UserOrComputer.Children)
				{
					// Delete All Children
					UserOrComputer.Children.Remove(entry);
				}
				entries.Remove(UserOrComputer);
				return true;
			}
			catch
			{
				// Skip
				return false;
			}
		}
		
		private Boolean MoveObject(DirectoryEntry UserOrComputer, String NewParentDN, out String OldParentDN)
		{
			OldParentDN = "";
			
			try
			{
				if (!String.IsNullOrEmpty(NewParentDN))
				{
					if (!NewParentDN.ToUpper().StartsWith("LDAP://"))
					{
						NewParentDN = "LDAP://" + this.domainFQDN + "/" + NewParentDN;
					}
					
					OldParentDN = UserOrComputer.Parent.Path;
					UserOrComputer.MoveTo(new DirectoryEntry(NewParentDN, this.domainUserName, this.domainPassword));
					return true;
				}
			}
			catch
			{
				// Skip
			}
			
			return false;
		}
		
		/// <summary>
		/// Parses the marker that SetMetadata writes, "&lt;text&gt;|Disabled on &lt;date&gt;. Will
		/// be deleted on &lt;date&gt;". It takes the part after the first '|', drops "Disabled on
		/// ", turns the middle phrase into '|', and parses the two dates. Parsing uses the current
		/// culture, like the writer, so round trips rely on an unchanged culture; any failure
		/// yields null.
		/// </summary>
		private Boolean GetMetadata(DirectoryEntry UserOrComputer, out Metadata metadata)
		{
			try
			{
				String description = "";
				if(UserOrComputer.Properties.Contains("description"))
				{
					description = UserOrComputer.Properties["description"][0].ToString();
					if (description.IndexOf('|') > -1)
					{
						String data = description.Split('|')[1];
						data = data.Replace("Disabled on ", "").Replace(". Will be deleted on ", "|");
						metadata = new Metadata()
						{
							DisabledOn = DateTime.Parse(data.Split('|')[0]),
							DeleteOn = DateTime.Parse(data.Split('|')[1])
						};
						return true;
					}
				}
			}
			catch
			{
				// Skip
			}
			metadata = null;
			return false;
		}
		
		/// <summary>
		/// Keeps only the text before the first '|' and appends a fresh marker, so repeated calls
		/// replace the marker rather than stack it; callers ignore the returned result.
		/// </summary>
		private Boolean SetMetadata(DirectoryEntry UserOrComputer, Metadata metadata)
		{
			try
			{
				String description = "";
				if(UserOrComputer.Properties.Contains("description"))
				{
					description = UserOrComputer.Properties["description"][0].ToString();
					if (description.IndexOf('|') > -1)
					{
						description = description.Split('|')[0];
					}
				}

				UserOrComputer.Properties["description"].Value = description + "|Disabled on " + metadata.DisabledOn.ToShortDateString() + ". Will be deleted on " + metadata.DeleteOn.ToShortDateString();
				UserOrComputer.CommitChanges();
				
				return true;
			}
			catch
			{
				// Skip
				return false;
			}
		}
		#endregion
		
		/// <summary>
		/// Writes tab-separated lines: tool name, local time, message.
		/// </summary>
		public void ShowMessage(String Message)
		{
			Console.WriteLine(string.Format("{0}\t{1}\t{2}", "ADCleanup", DateTime.Now, Message));
		}
	}
	
	/// <summary>
	/// Holds the two dates stored in a description marker; only their date parts survive the round
	/// trip.
	/// </summary>
	public class Metadata
	{
		public DateTime DisabledOn;
		public DateTime DeleteOn;
	}
}
