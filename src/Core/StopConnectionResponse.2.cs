/*
 * An empty response type for stopping a connection, with no fields.
 */
namespace Ralmelix.Core
{
    public class StopConnectionResponse
    {
    }
}
