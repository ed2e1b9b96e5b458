// Stand-in for the SteamQuery (SteamQuery.NET) package, written from QuataTo's call sites; not that library.
// Does the real A2S_INFO query over UDP (with the challenge reply), exposing only what ServerMonitorService calls.
using System.Net;
using System.Net.Sockets;
using System.Text;
using SteamQuery.Models;

namespace SteamQuery
{
    public sealed class GameServer : IDisposable
    {
        private static readonly byte[] Request = BuildRequest();
        private readonly string _host;
        private readonly int _port;
        private readonly AddressFamily _family;
        private UdpClient? _udp;

        public TimeSpan SendTimeout { get; set; } = TimeSpan.FromSeconds(5);
        public TimeSpan ReceiveTimeout { get; set; } = TimeSpan.FromSeconds(5);

        public GameServer(string host, int port, AddressFamily addressFamily)
        {
            _host = host;
            _port = port;
            _family = addressFamily;
        }

        /// Resolves the host and opens the UDP socket.
        public void Initialize()
        {
            var address = IPAddress.TryParse(_host, out var ip)
                ? ip
                : Dns.GetHostAddresses(_host).First(a => a.AddressFamily == _family);
            _udp = new UdpClient(_family);
            _udp.Client.SendTimeout = (int)SendTimeout.TotalMilliseconds;
            _udp.Client.ReceiveTimeout = (int)ReceiveTimeout.TotalMilliseconds;
            _udp.Connect(new IPEndPoint(address, _port));
        }

        /// A2S_INFO: request, optional challenge (0x41) resend, then the 0x49 answer.
        public SteamQueryInformation GetInformation()
        {
            var udp = _udp ?? throw new InvalidOperationException("Initialize() was not called");
            udp.Send(Request, Request.Length);
            var reply = Receive(udp);
            if (reply.Length >= 9 && reply[4] == 0x41)
            {
                var withChallenge = Request.Concat(reply.Skip(5).Take(4)).ToArray();
                udp.Send(withChallenge, withChallenge.Length);
                reply = Receive(udp);
            }
            if (reply.Length < 6 || reply[4] != 0x49)
                throw new InvalidDataException("Unexpected A2S_INFO reply");

            int pos = 6; // header (4) + 'I' + protocol
            string name = ReadString(reply, ref pos);
            string map = ReadString(reply, ref pos);
            ReadString(reply, ref pos); // folder
            ReadString(reply, ref pos); // game
            pos += 2; // app id
            if (pos + 5 > reply.Length) throw new InvalidDataException("Truncated A2S_INFO reply");
            int players = reply[pos];
            int maxPlayers = reply[pos + 1];
            char environment = (char)reply[pos + 4]; // after players, max, bots, type
            if ("lmow".IndexOf(environment) < 0)
                throw new InvalidDataException($"Unknown environment '{environment}'");
            return new SteamQueryInformation { ServerName = name, Map = map, OnlinePlayers = players, MaxPlayers = maxPlayers };
        }

        public void Dispose() => _udp?.Dispose();

        private static byte[] Receive(UdpClient udp)
        {
            IPEndPoint? from = null;
            var data = udp.Receive(ref from);
            if (data.Length < 5 || data[0] != 0xFF || data[1] != 0xFF || data[2] != 0xFF || data[3] != 0xFF)
                throw new InvalidDataException("Not a single-packet A2S reply");
            return data;
        }

        private static string ReadString(byte[] data, ref int pos)
        {
            int end = Array.IndexOf(data, (byte)0, pos);
            if (end < 0) throw new InvalidDataException("Truncated A2S_INFO reply");
            var s = Encoding.UTF8.GetString(data, pos, end - pos);
            pos = end + 1;
            return s;
        }

        private static byte[] BuildRequest()
        {
            var body = Encoding.ASCII.GetBytes("Source Engine Query\0");
            return new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x54 }.Concat(body).ToArray();
        }
    }
}

namespace SteamQuery.Models
{
    public sealed class SteamQueryInformation
    {
        public string? ServerName { get; init; }
        public string? Map { get; init; }
        public int OnlinePlayers { get; init; }
        public int MaxPlayers { get; init; }
    }
}
