namespace TrackBoy.Services;

/// <summary>
/// Where the web services are asked: the address in TRACKBOY_SERVICES_URL when it is set (read on
/// every request, e.g. a local stand-in at http://127.0.0.1:5080), else their public host.
/// </summary>
internal static class ServiceHost
{
    public static string Or(string publicHost) =>
        Environment.GetEnvironmentVariable("TRACKBOY_SERVICES_URL") is { Length: > 0 } url ? url.TrimEnd('/') : publicHost;
}
