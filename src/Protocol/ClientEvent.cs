using Newtonsoft.Json;

namespace JamCast.Protocol
{
    /// <summary>
    /// One event of the FenlaZo /events answer, which is a JSON array of them.
    /// </summary>
    public class ClientEvent
    {
        [JsonProperty("id")]
        public string Id { get; set; } = null!;
    }
}
