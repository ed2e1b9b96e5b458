using System.Net.Http;
using System.Reflection;

namespace QuataTo.Services;

/// <summary>User-Agent that identifies launcher traffic in server
/// logs.</summary>
internal static class HttpUserAgent
{
    public static string Value { get; } = Build();

    static string Build()
    {
        var v = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
        return $"QuataTo/{v.Major}.{v.Minor}.{v.Build} (Windows)";
    }

    public static void Apply(HttpClient client)
    {
        client.DefaultRequestHeaders.UserAgent.Clear();
        client.DefaultRequestHeaders.UserAgent.ParseAdd(Value);
    }
}
