/*
 * Pairs an outcome code with an optional payload. The data constructor sets Success, while the
 * result constructor leaves Data null for failures.
 */
using Ralmelix.API;

namespace Ralmelix.AppLogic
{
    public class NetworkActionResponse<T> where T: class
    {
        public NetworkActionResult Result { get; set; }
        public T Data { get; set; }
        public NetworkActionResponse(T data)
        {
            Result = NetworkActionResult.Success;
            Data = data;
        }
        public NetworkActionResponse(NetworkActionResult result)
        {
            Result = result;
        }

    }
}
