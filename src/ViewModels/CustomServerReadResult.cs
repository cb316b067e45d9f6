/*
 * Carries the result of reading a server list: plain entries, an encrypted list, or a failure
 * message.
 */
using System.Collections.Generic;
using Ralmelix.Core;

namespace Ralmelix.ViewModels
{
    public class CustomServerReadResult
    {
        public List<CustomServerEntry> Entries { get; set; }
        public EncryptedServerList Encrypted { get; set; }

        public string Failure { get; set; }
    }
}
