namespace ITtelligence.Models
{
    /// <summary>
    /// The connection details of the domain: every directory call binds to LDAP://FQDN/DN as NetBIOS\UserName
    /// </summary>
    public class DomainInfo
    {
        public string NetBIOS { get; set; }
        public string DN { get; set; }
        public string FQDN { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
