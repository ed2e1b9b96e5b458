// Stand-in for SteamKit2 written from QuataTo's call sites; not SteamKit2; Steam network data from STEAM_STANDIN_DIR.
// Сервис PublishedFile и сообщения (поля в snake_case, как их называет вызывающий код).
namespace SteamKit2.Internal;

public sealed class PublishedFile : IStandInService
{
    private SteamUnifiedMessages? _unified;
    internal PublishedFile() { }
    void IStandInService.Bind(SteamUnifiedMessages unified) => _unified = unified;

    public Task<SteamUnifiedMessages.ServiceMethodResponse<CPublishedFile_GetDetails_Response>> GetDetails(CPublishedFile_GetDetails_Request request)
    {
        var client = _unified?.Client ?? throw new InvalidOperationException("Service was not created by SteamUnifiedMessages");
        return client.Job(() => new SteamUnifiedMessages.ServiceMethodResponse<CPublishedFile_GetDetails_Response>
        {
            Result = EResult.OK,
            Body = SteamStandIn.PublishedFileDetails(request),
        });
    }
}

public sealed class CPublishedFile_GetDetails_Request
{
    public uint appid { get; set; }
    public List<ulong> publishedfileids { get; } = new();
}

public sealed class CPublishedFile_GetDetails_Response
{
    public List<PublishedFileDetails> publishedfiledetails { get; } = new();
}

public sealed class PublishedFileDetails
{
    public uint result { get; set; }
    public string file_url { get; set; } = "";
    public ulong hcontent_file { get; set; }
    public uint consumer_appid { get; set; }
}

public sealed class CMsgClientUCMEnumerateUserSubscribedFilesWithUpdates
{
    public uint app_id { get; set; }
    public uint start_index { get; set; }
}

public sealed class CMsgClientUCMEnumerateUserSubscribedFilesWithUpdatesResponse
{
    public int eresult { get; set; }
    public List<SubscribedFile> subscribed_files { get; } = new();
    public uint total_results { get; set; }

    public sealed class SubscribedFile
    {
        public ulong published_file_id { get; set; }
    }
}
