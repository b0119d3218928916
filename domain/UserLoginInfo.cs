using System.Collections.Generic;

namespace Brimerel.MIP.Platform.Domain
{
    /// <summary>
    /// Who is signing in: the user's sid and domain name, and the sids of the groups it belongs to.
    /// </summary>
    public class UserLoginInfo
    {
        public string UserSid { get; set; }

        public string UserDomainName { get; set; }

        public List<string> UserGroups { get; set; }
    }
}
