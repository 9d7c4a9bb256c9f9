namespace HardwareLibrary.net.cloudapp.vtsservice
{
    /// <summary>
    /// A location as the VTS service holds it.
    /// </summary>
    public class Location
    {
        public string LocationId { get; set; }
        public string Name { get; set; }
    }
}
