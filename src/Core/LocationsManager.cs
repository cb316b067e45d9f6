using System.Collections.Generic;
using System.Threading.Tasks;
using Ralmelix.API;

namespace Ralmelix.Core
{
    /// <summary>
    /// The backend's server list, asked for with the signed-in account's token.
    /// </summary>
    public class LocationsManager
    {
        private readonly AccountManager accountManager;

        public LocationsManager(AccountManager accountManager)
        {
            this.accountManager = accountManager;
        }

        /// <summary>
        /// Null when signed out or when the list can't be had.
        /// </summary>
        public async Task<IList<VpnNode>?> GetNodeList()
        {
            var token = accountManager.AuthData?.AccessToken;
            if (string.IsNullOrEmpty(token))
                return null;

            var data = await APIServer.GetNodeList(token);
            return data?.Nodes;
        }
    }
}
