namespace PelsaTor.Services
{
    /// <summary>
    /// Body of the activation request sent to the licence server.
    /// </summary>
    public class ActivationRequest
    {
        public string Key { get; set; }
        public string HwId { get; set; }
        public string Version { get; set; }
    }
}
