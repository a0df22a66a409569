namespace PelsaTor.Services
{
    /// <summary>
    /// Answer of the licence server; the dates stay as the server's strings.
    /// </summary>
    public class ActivationResponse
    {
        public bool Valid { get; set; }
        public string Error { get; set; }
        public string StartsAt { get; set; }
        public string ExpiresAt { get; set; }
    }
}
