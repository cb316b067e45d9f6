using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Ralmelix.Device;

namespace Ralmelix.Core
{
    public static class NetworkAdapters
    {
        /// <summary>
        /// The adapters that are up, are not loopback or tunnel adapters, and have an IPv4 address.
        /// </summary>
        public static IEnumerable<AdapterItem> GetSelectableAdapters()
        {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != OperationalStatus.Up
                    || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    continue;

                var ipv4 = ni.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                if (ipv4 == null)
                    continue;

                yield return new AdapterItem
                {
                    Guid = ni.Id,
                    Name = ni.Name,
                    Description = ni.Description,
                    IPv4 = ipv4.Address.ToString()
                };
            }
        }

        /// <summary>
        /// True when a selectable adapter has the GUID, or else the name.
        /// </summary>
        public static bool IsAvailable(string guid, string name)
        {
            var adapters = GetSelectableAdapters().ToList();
            return adapters.Any(a => string.Equals(a.Guid, guid, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrEmpty(name) && adapters.Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
