// Stand-in for the WindowsFirewallHelper library: keeps firewall rules in memory only and
// touches no real firewall (see README).
using System.Collections.Generic;

namespace WindowsFirewallHelper
{
    [System.Flags]
    public enum FirewallProfiles
    {
        Domain = 1,
        Private = 2,
        Public = 4
    }

    public enum FirewallAction
    {
        Allow
    }

    public enum FirewallDirection
    {
        Inbound,
        Outbound
    }

    public interface IFirewallRule
    {
        string Name { get; }
        FirewallDirection Direction { get; set; }
    }

    /// <summary>
    /// The rule list of this process. It starts empty on each run and nothing outside the process
    /// sees it: no traffic is allowed or blocked by it.
    /// </summary>
    public class FirewallManager
    {
        private static readonly FirewallManager s_instance = new FirewallManager();

        private readonly List<IFirewallRule> m_rules = new List<IFirewallRule>();

        private FirewallManager()
        {
        }

        public static FirewallManager Instance
        {
            get { return s_instance; }
        }

        public ICollection<IFirewallRule> Rules
        {
            get { return m_rules; }
        }

        /// <summary>
        /// A new inbound rule for the program at the path; it is not in Rules until added.
        /// </summary>
        public IFirewallRule CreateApplicationRule(FirewallProfiles profiles, string name, FirewallAction action, string applicationPath)
        {
            return new FirewallRule(name);
        }

        private sealed class FirewallRule : IFirewallRule
        {
            public FirewallRule(string name)
            {
                Name = name;
                Direction = FirewallDirection.Inbound;
            }

            public string Name { get; private set; }
            public FirewallDirection Direction { get; set; }
        }
    }
}
