// Stand-in for the Windows Firewall helper library (Windows Firewall is a host program):
// only the members MWPService calls. Rules live in memory for the life of the process.
using System.Collections.Generic;

namespace WindowsFirewallHelper
{
    public enum FirewallAction { Allow, Block }

    public enum FirewallDirection { Inbound, Outbound }

    public class FirewallProtocol
    {
        /// <summary>
        /// Here the protocol is an empty marker without a protocol number, unlike the library's
        /// FirewallProtocol, which carries one.
        /// </summary>
        public static readonly FirewallProtocol TCP = new FirewallProtocol();
    }

    public interface IFirewallRule
    {
        string Name { get; set; }
        FirewallAction Action { get; set; }
        FirewallDirection Direction { get; set; }
        bool IsEnable { get; set; }
        string ApplicationName { get; set; }
        FirewallProtocol Protocol { get; set; }
        ushort[] RemotePorts { get; set; }
    }

    public interface IFirewall
    {
        ICollection<IFirewallRule> Rules { get; }
        IFirewallRule CreateApplicationRule(string name, string filename);
    }

    public static class FirewallManager
    {
        public static IFirewall Instance { get; } = new Firewall();

        private class Firewall : IFirewall
        {
            public ICollection<IFirewallRule> Rules { get; } = new List<IFirewallRule>();

            public IFirewallRule CreateApplicationRule(string name, string filename)
            {
                return new FirewallRule { Name = name, ApplicationName = filename, IsEnable = true };
            }
        }

        private class FirewallRule : IFirewallRule
        {
            public string Name { get; set; }
            public FirewallAction Action { get; set; }
            public FirewallDirection Direction { get; set; }
            public bool IsEnable { get; set; }
            public string ApplicationName { get; set; }
            public FirewallProtocol Protocol { get; set; }
            public ushort[] RemotePorts { get; set; }
        }
    }
}
