/*
 * JSON shape of a peer message: the sender's peer_id and its message text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Alpha4
{
    public class Message
    {
        [JsonProperty("peer_id")]
        public string? PeerId { get; set; }

        [JsonProperty("message")]
        public string? MessageContent { get; set; }
    }

}
