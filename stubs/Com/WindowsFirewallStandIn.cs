// Stand-in for the Windows Firewall COM classes HNetCfg.FwPolicy2 and HNetCfg.FWRule, which this
// machine lacks. Compiled into the program only when the build is not on Windows; see README.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace SyviVel.Maintenance
{
    [ProgId("HNetCfg.FwPolicy2")]
    internal sealed class FirewallPolicyStandIn
    {
        public FirewallRulesStandIn Rules => new FirewallRulesStandIn();
    }

    internal sealed class FirewallRulesStandIn
    {
        public FirewallRuleStandIn Item(string name)
        {
            string path = StandInStore.PathFor("firewall", name);
            if (!File.Exists(path))
                throw StandInStore.NotFound("Firewall rule " + name);
            return new FirewallRuleStandIn(XElement.Load(path).Elements().ToDictionary(element => element.Name.LocalName, element => element.Value));
        }

        public void Add(FirewallRuleStandIn rule)
        {
            rule.Attach();
        }
    }

    /// <summary>
    /// A rule read from the policy, or added to it, is live: each property set is saved at once.
    /// </summary>
    [ProgId("HNetCfg.FWRule")]
    internal sealed class FirewallRuleStandIn
    {
        private readonly Dictionary<string, string> values;
        private bool attached;

        public FirewallRuleStandIn() : this(new Dictionary<string, string>()) { }

        internal FirewallRuleStandIn(Dictionary<string, string> values)
        {
            this.values = values;
            attached = values.Count > 0;
        }

        /// <summary>
        /// Setting Name on a saved rule writes a second file under the new name and leaves the old
        /// one in place. Renaming a real rule changes that rule itself.
        /// </summary>
        public string Name { get => Get("Name"); set => Set("Name", value); }
        public string Description { get => Get("Description"); set => Set("Description", value); }
        public string Grouping { get => Get("Grouping"); set => Set("Grouping", value); }
        public int Protocol { get => int.Parse(Get("Protocol") ?? "0"); set => Set("Protocol", value.ToString()); }
        public string LocalPorts { get => Get("LocalPorts"); set => Set("LocalPorts", value); }
        public string RemoteAddresses { get => Get("RemoteAddresses"); set => Set("RemoteAddresses", value); }
        public int Direction { get => int.Parse(Get("Direction") ?? "0"); set => Set("Direction", value.ToString()); }
        public int Profiles { get => int.Parse(Get("Profiles") ?? "0"); set => Set("Profiles", value.ToString()); }
        public bool EdgeTraversal { get => Get("EdgeTraversal") == "true"; set => Set("EdgeTraversal", value ? "true" : "false"); }
        public int Action { get => int.Parse(Get("Action") ?? "0"); set => Set("Action", value.ToString()); }
        public bool Enabled { get => Get("Enabled") == "true"; set => Set("Enabled", value ? "true" : "false"); }

        internal void Attach()
        {
            attached = true;
            Save();
        }

        private string Get(string name) => values.TryGetValue(name, out string value) ? value : null;

        private void Set(string name, string value)
        {
            values[name] = value;
            if (attached) Save();
        }

        private void Save()
        {
            new XElement("Rule", values.Select(pair => new XElement(pair.Key, pair.Value)))
                .Save(StandInStore.PathFor("firewall", Name));
        }
    }
}
