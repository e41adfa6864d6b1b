/*
 * Models a status reply with a keyed message map, and keeps the last received message history as
 * one shared string. Writes to Value parse and print under a lock before storing, so text that
 * fails to parse never replaces the stored string. Reads take no lock and return an empty string
 * until a write succeeds.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace Alpha4
{
    public class MessagesResponse
    {
        [JsonProperty("status")]
        public string? Status { get; set; }
        [JsonProperty("messages")]
        public Dictionary<string, Message>? Messages { get; set; }

    }

    public static class Messages
    {
        static object _lock = new object();
        static string _messages = "";
        public static string Value
        {
            get => _messages;
            set
            {
                lock (_lock)
                {
                   parseJson(value);

                    _messages = value;
                }
            }
        }

        /// <summary>
        /// Adds the outer braces itself, so it expects a bare property list: "a":{"message":"hi"}
        /// prints Key: a, Value: hi. A value without a message member throws.
        /// </summary>
        public static void parseJson(string json){
            JObject root = JObject.Parse("{"+json+"}");

            // Iterate over all properties of the root object
            foreach (var property in root.Properties())
            {
                string key = property.Name; // Dynamic key
                string message = property.Value["message"].ToString(); // Extract the nested "message"

                Console.WriteLine($"Key: {key}, Value: {message}");
            }
        }
    }
}
