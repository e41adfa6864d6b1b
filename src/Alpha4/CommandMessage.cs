/*
 * Holds a command name and peer id, and turns itself into JSON with the keys command and peer_id
 * when converted to a string.
 */
using Newtonsoft.Json;

namespace Alpha4
{
    public class CommandMessage
    {
        public CommandMessage(string command = null, string peerId = null)
        {
            this.Command = command;
            this.PeerId = peerId;
        }

        [JsonProperty("command")]
        public string Command { get; set; }
        [JsonProperty("peer_id")]
        public string PeerId { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
