namespace Ralmelix.Device
{
    /// <summary>
    /// A network adapter the tunnel can send its traffic through; an empty Guid stands for the
    /// automatic choice.
    /// </summary>
    public class AdapterItem
    {
        public string Guid { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string IPv4 { get; set; } = string.Empty;

        public bool IsAutomatic => string.IsNullOrEmpty(Guid);
    }
}
