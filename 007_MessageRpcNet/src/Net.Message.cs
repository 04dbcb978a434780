using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MessageRpc.Net
{
    //One frame on the wire: a 4-byte little-endian length, then that many bytes of UTF-8 JSON.
    public class Message
    {
        //Handshake: the client's in-pipe name (handle), the server's hello and its echo, accept.
        public const string Handle = "handle";
        public const string Hello = "hello";
        public const string Accept = "accept";
        //A call's payload holds "method" and "params"; its reply holds "result", an error "code" and "message".
        public const string Call = "call";
        public const string Reply = "reply";
        public const string Error = "error";
        //Pushed by the server: "event" and "data".
        public const string Event = "event";

        [JsonProperty("type")]
        public string Type { get; set; }

        //Pairs a reply with its call.
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("payload")]
        public JObject Payload { get; set; } = new JObject();

        public static bool IsHello(Message message) => message?.Type == Hello;

        public static bool IsAccept(Message message) => message?.Type == Accept;

        public void WriteTo(Stream stream)
        {
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this));
            var frame = new byte[4 + body.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
            body.CopyTo(frame, 4);
            stream.Write(frame);
            stream.Flush();
        }

        //Null when the stream ends.
        public static async Task<Message> ReadAsync(Stream stream, CancellationToken token)
        {
            var header = new byte[4];
            if (await stream.ReadAtLeastAsync(header, 4, false, token) < 4)
                return null;
            var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
            if (await stream.ReadAtLeastAsync(body, body.Length, false, token) < body.Length)
                return null;
            return JsonConvert.DeserializeObject<Message>(Encoding.UTF8.GetString(body));
        }
    }
}
