namespace Ralmelix.ViewModels
{
    /// <summary>
    /// Where a custom server test stands, for the editor and the server list rows.
    /// </summary>
    public enum CustomServerTestState
    {
        None,
        Running,
        Ok,
        Failed
    }
}
