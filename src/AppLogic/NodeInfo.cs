/*
 * Immutable record of one server node: its ID, display name, region and country code, all set once
 * in the constructor and exposed read-only.
 */
using System.Net.Http;
using Ralmelix.Core;
using Ralmelix.ViewModels;

namespace Ralmelix.AppLogic
{
    public class NodeInfo
    {
        public string NodeId { get; }
        public string Name { get; }
        public string Region { get; }
        public string CountryCode { get; }

        public NodeInfo(string nodeId, string name, string region, string countryCode)
        {
            NodeId = nodeId;
            Name = name;
            Region = region;
            CountryCode = countryCode;
        }
    }
}
