// Stand-in for SteamKit2 written from QuataTo's call sites; not SteamKit2; Steam network data from STEAM_STANDIN_DIR.
// CDN: манифесты и чанки отдаются прямо из папки стенда (без HTTP).
namespace SteamKit2.CDN;

public sealed class Client
{
    public Client(SteamClient steamClient) { }

    public Task<DepotManifest> DownloadManifestAsync(uint depotId, ulong manifestId, ulong manifestRequestCode,
        Server server, byte[]? depotKey, Server? proxyServer = null, string? cdnAuthToken = null)
    {
        ArgumentNullException.ThrowIfNull(server);
        return Task.Run(() => SteamStandIn.Manifest(depotId, manifestId));
    }

    public Task<int> DownloadDepotChunkAsync(uint depotId, DepotManifest.ChunkData chunk, Server server,
        byte[] destination, byte[]? depotKey, Server? proxyServer = null, string? cdnAuthToken = null)
    {
        ArgumentNullException.ThrowIfNull(server);
        return Task.Run(() => SteamStandIn.ReadChunk(chunk, destination));
    }
}

public sealed class Server
{
    public string? Host { get; internal set; }
    public string? Type { get; internal set; }
    public bool SteamChinaOnly { get; internal set; }
    public uint[] AllowedAppIds { get; internal set; } = [];
    public float WeightedLoad { get; internal set; }
}
