using System.Net.Http;
using System.Reflection;

namespace QuataTo.Services;

/// <summary>User-Agent that identifies launcher traffic in server
/// logs.</summary>
internal static class HttpUserAgent
{
    /// <summary>
    /// Built once per process.
    /// </summary>
    public static string Value { get; } = Build();

    static string Build()
    {
        var v = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
        return $"QuataTo/{v.Major}.{v.Minor}.{v.Build} (Windows)";
    }

    public static void Apply(HttpClient client)
    {
        // Clearing first keeps repeated Apply calls from adding a second User-Agent.
        client.DefaultRequestHeaders.UserAgent.Clear();
        client.DefaultRequestHeaders.UserAgent.ParseAdd(Value);
    }

    /// <summary>Handler for the launcher's HttpClients. When QUATATO_API_BASE is set
    /// (e.g. http://127.0.0.1:8787, local stand-ins), every request goes to that base
    /// with its path and query kept; unset, <paramref name="inner"/> is used as is.
    /// One instance per client: disposing the client disposes its handler.</summary>
    public static HttpMessageHandler CreateHandler(HttpMessageHandler? inner = null)
    {
        inner ??= new HttpClientHandler();
        // The variable is read when a handler is created, not on each request.
        var apiBase = Environment.GetEnvironmentVariable("QUATATO_API_BASE");
        // A value that is not an absolute URI makes new Uri throw here.
        return string.IsNullOrWhiteSpace(apiBase) ? inner : new ApiBaseRedirect(new Uri(apiBase), inner);
    }

    sealed class ApiBaseRedirect(Uri apiBase, HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Scheme/host/port from the base, base path as a prefix, request path and query kept.
            if (request.RequestUri is { IsAbsoluteUri: true } uri)
                request.RequestUri = new Uri(apiBase.GetLeftPart(UriPartial.Authority)
                                             + apiBase.AbsolutePath.TrimEnd('/') + uri.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }
}
