// Stand-in for the Discord client's IPC socket, for QuataTo's tests; not Discord.
// Listens on $XDG_RUNTIME_DIR/discord-ipc-0 (else TMPDIR, TMP, TEMP, /tmp), the place the
// DiscordRichPresence library connects to on Linux. Frames: u32 LE opcode, u32 LE length, UTF-8 JSON.
// Answers the handshake with READY, SET_ACTIVITY with an echo, PING with PONG.
// Every received frame's JSON is appended as one line to the file given as the first argument.
// Run the built apphost "Discord" (not "dotnet Discord.dll") so the process is named Discord.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

var log = args.Length > 0 ? args[0] : null;
var dir = new[] { "XDG_RUNTIME_DIR", "TMPDIR", "TMP", "TEMP" }
    .Select(Environment.GetEnvironmentVariable).FirstOrDefault(d => !string.IsNullOrEmpty(d)) ?? "/tmp";
var path = Path.Combine(dir, "discord-ipc-0");
File.Delete(path);

using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
listener.Bind(new UnixDomainSocketEndPoint(path));
listener.Listen();
Console.WriteLine("listening " + path);

while (true)
{
    using var s = new NetworkStream(await listener.AcceptAsync(), ownsSocket: true);
    try
    {
        while (true)
        {
            var head = new byte[8];
            await s.ReadExactlyAsync(head);
            var op = BinaryPrimitives.ReadInt32LittleEndian(head);
            var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(4))];
            await s.ReadExactlyAsync(body);
            var json = Encoding.UTF8.GetString(body);
            if (log != null) lock (path) File.AppendAllText(log, json.ReplaceLineEndings(" ") + "\n");

            switch (op)
            {
                case 0: // handshake
                    await Send(s, 1, new JsonObject
                    {
                        ["cmd"] = "DISPATCH", ["evt"] = "READY", ["nonce"] = null,
                        ["data"] = new JsonObject
                        {
                            ["v"] = 1,
                            ["config"] = new JsonObject
                            {
                                ["cdn_host"] = "cdn.discordapp.com", ["api_endpoint"] = "//discord.com/api",
                                ["environment"] = "production"
                            },
                            ["user"] = new JsonObject
                            {
                                ["id"] = "1", ["username"] = "standin", ["discriminator"] = "0",
                                ["global_name"] = "standin", ["avatar"] = null, ["bot"] = false, ["flags"] = 0,
                                ["premium_type"] = 0
                            }
                        }
                    });
                    break;
                case 1: // frame: SET_ACTIVITY and the like — echo with the same nonce
                    var msg = JsonNode.Parse(json)!;
                    await Send(s, 1, new JsonObject
                    {
                        ["cmd"] = msg["cmd"]?.GetValue<string>(), ["evt"] = null,
                        ["nonce"] = msg["nonce"]?.DeepClone(), ["data"] = msg["args"]?["activity"]?.DeepClone()
                    });
                    break;
                case 2: // close
                    throw new EndOfStreamException();
                case 3: // ping
                    await Send(s, 4, JsonNode.Parse(json)!);
                    break;
            }
        }
    }
    catch (Exception e) when (e is EndOfStreamException or IOException or SocketException) { }
}

static async Task Send(Stream s, int op, JsonNode json)
{
    var body = Encoding.UTF8.GetBytes(json.ToJsonString());
    var frame = new byte[8 + body.Length];
    BinaryPrimitives.WriteInt32LittleEndian(frame, op);
    BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
    body.CopyTo(frame, 8);
    await s.WriteAsync(frame);
    await s.FlushAsync();
}
