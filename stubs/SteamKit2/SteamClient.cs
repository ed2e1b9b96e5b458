// Stand-in for SteamKit2 written from QuataTo's call sites; not SteamKit2; Steam network data from STEAM_STANDIN_DIR.
// Клиент, очередь колбэков, CallbackManager, сообщения и общие перечисления.
using System.Collections.Concurrent;
using SteamKit2.Authentication;
using SteamKit2.Discovery;

namespace SteamKit2;

public sealed class SteamClient
{
    // Очередь клиента: CallbackMsg или внутренние действия (ответы на задания).
    // Пишут в неё из любых потоков; разбирает только RunCallbacks.
    private readonly ConcurrentQueue<object> _queue = new();
    private readonly List<object> _handlers = new();
    private long _nextJobId;

    internal SteamConfiguration Configuration { get; }
    internal volatile bool IsConnected;
    internal StandInAccount? LoggedOnAccount;   // null при анонимном входе
    internal volatile bool IsLoggedOn;

    public SteamAuthentication Authentication { get; }
    /// <summary>
    /// Always null in this stub, whereas SteamKit2 reports the connected server's endpoint while a
    /// connection is up.
    /// </summary>
    public System.Net.EndPoint? CurrentEndPoint => null;

    public SteamClient() : this(SteamConfiguration.Create(_ => { })) { }

    public SteamClient(SteamConfiguration configuration)
    {
        Configuration = configuration;
        Authentication = new SteamAuthentication(this);
        _handlers.Add(new SteamUser(this));
        _handlers.Add(new SteamApps(this));
        _handlers.Add(new SteamContent(this));
        _handlers.Add(new SteamFriends());
        _handlers.Add(new SteamUnifiedMessages(this));
    }

    public T? GetHandler<T>() where T : class
    {
        lock (_handlers) return _handlers.OfType<T>().FirstOrDefault();
    }

    public void AddHandler(ClientMsgHandler handler)
    {
        handler.Attach(this);
        lock (_handlers) _handlers.Add(handler);
    }

    public void Connect() => SteamStandIn.Connect(this);

    public void Disconnect()
    {
        if (!IsConnected) return;
        IsConnected = false;
        IsLoggedOn = false;
        LoggedOnAccount = null;
        PostCallback(new DisconnectedCallback { UserInitiated = true });
    }

    /// <summary>
    /// Job ids here are a bare per-client counter starting at 1, whereas SteamKit2 packs a
    /// sequence, start time, process id and box id into each one.
    /// </summary>
    public JobID GetNextJobID() => new((ulong)Interlocked.Increment(ref _nextJobId));

    public void PostCallback(CallbackMsg msg) => _queue.Enqueue(msg);

    public void Send<T>(ClientMsgProtobuf<T> msg) where T : class, new()
    {
        if (!IsConnected) return;
        var reply = SteamStandIn.HandleClientMessage(this, msg.MsgType, msg.Body, msg.SourceJobID);
        if (reply == null) return;
        // Ответ "из сети" отдаётся зарегистрированным обработчикам на проходе RunCallbacks.
        _queue.Enqueue((Action)(() =>
        {
            ClientMsgHandler[] targets;
            lock (_handlers) targets = _handlers.OfType<ClientMsgHandler>().ToArray();
            foreach (var h in targets) h.HandleMsg(reply);
        }));
    }

    /// <summary>Задание: ответ вычисляется и отдаётся при разборе очереди (в RunCallbacks).</summary>
    internal Task<T> Job<T>(Func<T> answer, bool needsLogon = true)
    {
        // The task completes only when a RunCallbacks pass reaches this queue entry, and it never
        // times out, unlike SteamKit2's async jobs, which fail after a timeout.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.Enqueue((Action)(() =>
        {
            try
            {
                if (!IsConnected || (needsLogon && !IsLoggedOn))
                    throw new AsyncJobFailedException();
                tcs.TrySetResult(answer());
            }
            catch (Exception ex) { tcs.TrySetException(ex); }
        }));
        return tcs.Task;
    }

    internal bool TryDequeue(out object? item) => _queue.TryDequeue(out item);
    internal int QueueLength => _queue.Count;

    public sealed class ConnectedCallback : CallbackMsg { }

    public sealed class DisconnectedCallback : CallbackMsg
    {
        public bool UserInitiated { get; internal set; }
    }
}

public sealed class CallbackManager
{
    private readonly SteamClient _client;
    private readonly object _subsLock = new();
    private Subscription[] _subs = Array.Empty<Subscription>();

    public CallbackManager(SteamClient client) => _client = client;

    public IDisposable Subscribe<T>(Action<T> callback) where T : CallbackMsg
        => Add(new Subscription(this, typeof(T), null, m => callback((T)m)));

    public IDisposable Subscribe<T>(JobID jobID, Action<T> callback) where T : CallbackMsg
        => Add(new Subscription(this, typeof(T), jobID, m => callback((T)m)));

    /// <summary>Разбирает то, что лежало в очереди на момент вызова; колбэки идут в потоке вызывающего.</summary>
    public void RunCallbacks()
    {
        for (int n = _client.QueueLength; n > 0 && _client.TryDequeue(out var item); n--)
        {
            if (item is Action action) { action(); continue; }
            if (item is not CallbackMsg msg) continue;
            Subscription[] subs;
            lock (_subsLock) subs = _subs;
            foreach (var s in subs)
            {
                if (!s.Active || !s.Type.IsInstanceOfType(msg)) continue;
                if (s.JobID is { } job && job != msg.JobID) continue;
                s.Invoke(msg);
            }
        }
    }

    private IDisposable Add(Subscription s)
    {
        lock (_subsLock) _subs = [.. _subs, s];
        return s;
    }

    private void Remove(Subscription s)
    {
        lock (_subsLock) _subs = _subs.Where(x => x != s).ToArray();
    }

    private sealed class Subscription(CallbackManager owner, Type type, JobID? jobID, Action<CallbackMsg> invoke) : IDisposable
    {
        public volatile bool Active = true;
        public Type Type { get; } = type;
        public JobID? JobID { get; } = jobID;
        public void Invoke(CallbackMsg m) => invoke(m);
        public void Dispose() { Active = false; owner.Remove(this); }
    }
}

public class CallbackMsg
{
    public JobID JobID { get; set; }
}

public abstract class ClientMsgHandler
{
    protected SteamClient Client { get; private set; } = null!;
    internal void Attach(SteamClient client) => Client = client;
    public abstract void HandleMsg(IPacketMsg packetMsg);
}

public interface IPacketMsg
{
    EMsg MsgType { get; }
}

// Пакет стенда: тело передаётся объектом, без сериализации.
internal sealed class StandInPacket(EMsg msgType, object body, JobID targetJobID) : IPacketMsg
{
    public EMsg MsgType { get; } = msgType;
    public object Body { get; } = body;
    public JobID TargetJobID { get; } = targetJobID;
}

public sealed class ClientMsgProtobuf<T> where T : class, new()
{
    internal EMsg MsgType { get; }
    public T Body { get; }
    public JobID SourceJobID { get; set; }
    public JobID TargetJobID { get; set; }

    public ClientMsgProtobuf(EMsg eMsg)
    {
        MsgType = eMsg;
        Body = new T();
    }

    public ClientMsgProtobuf(IPacketMsg msg)
    {
        if (msg is not StandInPacket { Body: T body } packet)
            throw new ArgumentException($"Packet does not carry {typeof(T).Name}", nameof(msg));
        MsgType = packet.MsgType;
        Body = body;
        TargetJobID = packet.TargetJobID;
    }
}

public readonly struct JobID : IEquatable<JobID>
{
    private readonly ulong _value;
    internal JobID(ulong value) => _value = value;
    public bool Equals(JobID other) => _value == other._value;
    public override bool Equals(object? obj) => obj is JobID j && Equals(j);
    public override int GetHashCode() => _value.GetHashCode();
    public static bool operator ==(JobID a, JobID b) => a.Equals(b);
    public static bool operator !=(JobID a, JobID b) => !a.Equals(b);
    public override string ToString() => _value.ToString();
}

public sealed class SteamID
{
    private readonly ulong _value;
    public SteamID(ulong id) => _value = id;
    public ulong ConvertToUInt64() => _value;
    /// <summary>
    /// Prints the raw 64-bit number, whereas SteamKit2 renders the Steam3 form, such as [U:1:...].
    /// </summary>
    public override string ToString() => _value.ToString();
}

public sealed class SteamConfiguration
{
    internal uint CellID { get; private set; }
    internal ProtocolTypes ProtocolTypes { get; private set; }
    internal FileStorageServerListProvider? ServerListProvider { get; private set; }

    private SteamConfiguration() { }

    public static SteamConfiguration Create(Action<Builder> configure)
    {
        var builder = new Builder();
        configure(builder);
        return builder.Config;
    }

    public sealed class Builder
    {
        internal SteamConfiguration Config { get; } = new();
        internal Builder() { }
        public Builder WithProtocolTypes(ProtocolTypes types) { Config.ProtocolTypes = types; return this; }
        public Builder WithCellID(uint cellID) { Config.CellID = cellID; return this; }
        public Builder WithServerListProvider(FileStorageServerListProvider provider) { Config.ServerListProvider = provider; return this; }
    }
}

public class AsyncJobFailedException : Exception
{
    public AsyncJobFailedException() : base("Steam job failed: no answer (not connected or not logged on)") { }
}

public enum EResult
{
    OK = 1,
    Fail = 2,              // стенд
    NoConnection = 3,      // стенд
    InvalidPassword = 5,
    FileNotFound = 9,      // стенд: нет такого пабфайла
    AccessDenied = 15,
    Banned = 17,
    AccountNotFound = 18,
    InvalidSteamID = 19,
    Revoked = 26,
    Expired = 27,
    AccountDisabled = 43,
    AccountLogonDenied = 63,
    InvalidSignature = 121,
}

public enum EMsg
{
    ClientUCMEnumerateUserSubscribedFilesWithUpdates = 1,
    ClientUCMEnumerateUserSubscribedFilesWithUpdatesResponse = 2,
}

[Flags]
public enum ProtocolTypes
{
    WebSocket = 4,
}

[Flags]
public enum EDepotFileFlag
{
    UserConfig = 1,
    VersionedUserConfig = 2,
    Directory = 64,
}
