// Stand-in for SteamKit2 written from QuataTo's call sites; not SteamKit2; Steam network data from STEAM_STANDIN_DIR.
// Обработчики клиента (вход, PICS, контент, unified-сервисы), KeyValue и манифест депо.
using SteamKit2.CDN;

namespace SteamKit2;

public sealed class SteamUser
{
    private readonly SteamClient _client;
    internal SteamUser(SteamClient client) => _client = client;

    public SteamID? SteamID { get; internal set; }

    public void LogOnAnonymous() => SteamStandIn.LogOn(_client, this, null);
    public void LogOn(LogOnDetails details) => SteamStandIn.LogOn(_client, this, details);

    /// <summary>
    /// SteamKit2 sends a log-off message, and the result arrives through callbacks. This stub only
    /// clears the logged-on fields at once.
    /// </summary>
    public void LogOff()
    {
        _client.IsLoggedOn = false;
        _client.LoggedOnAccount = null;
        SteamID = null;
    }

    public sealed class LogOnDetails
    {
        public string? Username { get; set; }
        public string? AccessToken { get; set; }
        public bool ShouldRememberPassword { get; set; }
        public uint LoginID { get; set; }
    }

    public sealed class LoggedOnCallback : CallbackMsg
    {
        public EResult Result { get; internal set; }
        public EResult ExtendedResult { get; internal set; }
        public uint CellID { get; internal set; }
        public SteamID? ClientSteamID { get; internal set; }
    }
}

public sealed class SteamApps
{
    private readonly SteamClient _client;
    internal SteamApps(SteamClient client) => _client = client;

    /// <summary>
    /// The package request and metaDataOnly are ignored, and the result always holds exactly one
    /// entry, for the requested app.
    /// </summary>
    public Task<PICSProductInfoResults> PICSGetProductInfo(PICSRequest app, PICSRequest? package, bool metaDataOnly = false)
        => _client.Job(() => new PICSProductInfoResults { Results = [SteamStandIn.ProductInfo(app.ID)] });

    public Task<DepotKeyCallback> GetDepotDecryptionKey(uint depotId, uint appId)
        => _client.Job(() => SteamStandIn.DepotKey(depotId, appId));

    public sealed class PICSRequest
    {
        internal uint ID { get; }
        public PICSRequest(uint id) => ID = id;
    }

    public sealed class PICSProductInfoResults
    {
        public IEnumerable<PICSProductInfoCallback>? Results { get; internal set; }
    }

    public sealed class PICSProductInfoCallback : CallbackMsg
    {
        public IDictionary<uint, PICSProductInfo> Apps { get; } = new Dictionary<uint, PICSProductInfo>();

        public sealed class PICSProductInfo
        {
            public KeyValue KeyValues { get; internal set; } = KeyValue.Invalid;
        }
    }

    public sealed class DepotKeyCallback : CallbackMsg
    {
        public EResult Result { get; internal set; }
        public byte[] DepotKey { get; internal set; } = [];
    }
}

public sealed class SteamContent
{
    private readonly SteamClient _client;
    internal SteamContent(SteamClient client) => _client = client;

    /// <summary>
    /// The app id and branch are ignored, unlike in SteamKit2, which sends them to Steam. The code
    /// depends only on depot and manifest.
    /// </summary>
    public Task<ulong> GetManifestRequestCode(uint depotId, uint appId, ulong manifestId, string? branch = null)
        => _client.Job(() => SteamStandIn.ManifestRequestCode(depotId, manifestId));

    /// <summary>
    /// Returns a fixed token with OK for any app, depot and host, where SteamKit2 asks Steam for
    /// one.
    /// </summary>
    public Task<CDNAuthToken> GetCDNAuthToken(uint appId, uint depotId, string host)
        => _client.Job(() => new CDNAuthToken { Result = EResult.OK, Token = "standin" });

    public Task<IReadOnlyCollection<Server>> GetServersForSteamPipe(uint? cellId = null, uint? maxNumServers = null)
        => _client.Job(SteamStandIn.CdnServers);

    public sealed class CDNAuthToken
    {
        public EResult Result { get; internal set; }
        public string? Token { get; internal set; }
    }
}

public sealed class SteamFriends
{
    internal SteamFriends() { }
}

public sealed class SteamUnifiedMessages
{
    internal SteamClient Client { get; }
    internal SteamUnifiedMessages(SteamClient client) => Client = client;

    public TService CreateService<TService>()
    {
        var service = (TService)Activator.CreateInstance(typeof(TService), nonPublic: true)!;
        if (service is IStandInService bound) bound.Bind(this);
        return service;
    }

    public sealed class ServiceMethodResponse<T>
    {
        public EResult Result { get; internal set; }
        public T Body { get; internal set; } = default!;
    }
}

// Сервисы unified-сообщений получают свой SteamUnifiedMessages через это.
internal interface IStandInService
{
    void Bind(SteamUnifiedMessages unified);
}

public sealed class KeyValue
{
    public static KeyValue Invalid { get; } = new(null, null);

    public string? Name { get; }
    private readonly string? _value;
    public List<KeyValue> Children { get; } = new();

    internal KeyValue(string? name, string? value)
    {
        Name = name;
        _value = value;
    }

    internal KeyValue Add(string name, string? value = null)
    {
        var child = new KeyValue(name, value);
        Children.Add(child);
        return child;
    }

    // Имена ключей сравниваются без учёта регистра; нет ключа -> Invalid.
    public KeyValue this[string key]
        => Children.FirstOrDefault(c => string.Equals(c.Name, key, StringComparison.OrdinalIgnoreCase)) ?? Invalid;

    public string? AsString() => _value;

    public bool AsBoolean(bool defaultValue = false)
    {
        if (_value == null) return defaultValue;
        if (long.TryParse(_value, out long n)) return n != 0;
        return bool.TryParse(_value, out bool b) ? b : defaultValue;
    }

    public uint AsUnsignedInteger(uint defaultValue = 0)
        => uint.TryParse(_value, out uint v) ? v : defaultValue;

    public ulong AsUnsignedLong(ulong defaultValue = 0)
        => ulong.TryParse(_value, out ulong v) ? v : defaultValue;
}

public sealed class DepotManifest
{
    public List<FileData>? Files { get; internal set; }

    public sealed class FileData
    {
        public string FileName { get; internal set; } = "";
        public ulong TotalSize { get; internal set; }
        public byte[] FileHash { get; internal set; } = [];
        public EDepotFileFlag Flags { get; internal set; }
        public List<ChunkData> Chunks { get; } = new();
    }

    public sealed class ChunkData
    {
        public ulong Offset { get; internal set; }
        public uint UncompressedLength { get; internal set; }
        internal string SourcePath { get; set; } = "";   // абсолютный путь файла-источника в STEAM_STANDIN_DIR
    }
}
