using System.Runtime.InteropServices;

namespace Ralmelix.Core
{
    public static class DnsApi
    {
        [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
        private static extern bool DnsFlushResolverCache();

        /// <summary>
        /// Empties the Windows DNS resolver cache, so that the next lookups ask the network again.
        /// </summary>
        public static void FlushDNS()
        {
            DnsFlushResolverCache();
        }
    }
}
