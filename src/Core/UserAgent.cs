namespace Ralmelix.Core
{
    public static class UserAgent
    {
        /// <summary>
        /// The User-Agent of a desktop browser, for requests that should look like one.
        /// </summary>
        public static string Browser()
        {
            return "Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/131.0.0.0 Safari/537.36";
        }
    }
}
