/*
 * Loads a list of id/message pairs from a bundled JSON resource, and declares a separate named
 * message type for templates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Parallax.Helpers;
namespace Parallax.Models
{
    public class JsonMessage
    {
        /// <summary>
        /// JsonInclude belongs to System.Text.Json, but Load deserializes with Newtonsoft, which
        /// maps public fields like these by name on its own.
        /// </summary>
        [JsonInclude]
        public string Id;
        [JsonInclude]
        public string Message;
    }
    public class JsonMessages
    {
        [JsonInclude]
        public List<JsonMessage> messages;
        /// <summary>
        /// Returns an empty list, never null, when the resource stream is null, the JSON
        /// deserializes to null, or messages is missing or empty; otherwise it returns the
        /// deserialized list itself. The read runs inside Task.Run.
        /// </summary>
        public static async Task<List<JsonMessage>> Load(string filename)
        {
            List<JsonMessage> jsonMessages = new List<JsonMessage>();

            await Task.Run(async () =>
            {
                var stream = FileNameHelper.GetResourceFilename(filename);
                if (stream != null)
                {
                    using (var reader = new StreamReader(stream))
                    {
                        var fileContents = await reader.ReadToEndAsync();
                        var jsonMessagesFile = JsonConvert.DeserializeObject<JsonMessages>(fileContents);
                        if (jsonMessagesFile != null && jsonMessagesFile.messages != null && jsonMessagesFile.messages.Count > 0)
                        {
                            jsonMessages = jsonMessagesFile.messages;
                        }
                    }
                }
            });

            return jsonMessages;
        }
    }

    public class TemplateMessage
    {
        public string Name;
        public TemplateMessageTypes Type;
        public string Message;
    }
}
