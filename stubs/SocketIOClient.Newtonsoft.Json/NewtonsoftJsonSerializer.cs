// Stand-in for the NuGet package SocketIOClient.Newtonsoft.Json, which the registry here does not
// serve: socket.io arguments written and read with Newtonsoft.Json, so [JsonProperty] names hold.
using System.Collections.Generic;
using Newtonsoft.Json;
using SocketIOClient.JsonSerializer;

namespace SocketIOClient.Newtonsoft.Json
{
    public class NewtonsoftJsonSerializer : IJsonSerializer
    {
        public JsonSerializeResult Serialize(object[] data)
        {
            // The FPS protocol sends no binary attachments, so the list of bytes stays empty.
            return new JsonSerializeResult { Json = JsonConvert.SerializeObject(data), Bytes = new List<byte[]>() };
        }

        public T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json)!;
        }

        // Incoming binary attachments are not used, for the same reason.
        public T Deserialize<T>(string json, IList<byte[]> incomingBytes)
        {
            return Deserialize<T>(json);
        }
    }
}
