namespace Ralmelix.Core
{
    /// <summary>
    /// A custom server with its password, as shared, exported and imported. The password may be
    /// null or empty.
    /// </summary>
    public class CustomServerEntry
    {
        public CustomServer Server { get; }
        public string? Password { get; }

        public CustomServerEntry(CustomServer server, string? password)
        {
            Server = server;
            Password = password;
        }
    }
}
