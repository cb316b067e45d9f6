/*
 * Named DNS resolver that asynchronously turns a hostname into a DnsAnswer.
 */
using System.Threading.Tasks;

namespace Ralmelix.Core
{
    public interface IDnsProvider
    {
        string Name { get; }

        Task<DnsAnswer> ResolveAsync(string hostname);
    }
}
