/*
 * Empty response type for a stop-connection request; it carries no fields.
 */
namespace Ralmelix.Core
{
    public class StopConnectionResponse
    {
        public StopConnectionResponse() { }
    }
}
