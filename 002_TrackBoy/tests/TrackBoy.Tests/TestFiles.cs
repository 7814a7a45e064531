using System.Globalization;
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrackBoy.Tests;

/// <summary>
/// Temp folders and GPX files for the tests, and the application-data folder pointed at a temp
/// folder before any test runs, so settings never reach the real one.
/// </summary>
internal static class TestFiles
{
    [ModuleInitializer]
    internal static void UseTempApplicationData() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());

    public static string NewFolder() => Directory.CreateTempSubdirectory("TrackBoyTests").FullName;

    /// <summary>
    /// Writes a GPX 1.1 file whose root holds the given content, and returns its path.
    /// </summary>
    public static string WriteGpx(string folder, string fileName, string content)
    {
        string path = Path.Combine(folder, fileName);
        File.WriteAllText(path, $"""<gpx version="1.1" xmlns="http://www.topografix.com/GPX/1/1">{content}</gpx>""");
        return path;
    }

    /// <summary>
    /// A track of two points near the given latitude, with its name.
    /// </summary>
    public static string SimpleTrack(string name, double lat, string description = "") => string.Create(CultureInfo.InvariantCulture,
        $"""<trk><name>{name}</name><desc>{description}</desc><trkseg><trkpt lat="{lat}" lon="8"/><trkpt lat="{lat + 0.001}" lon="8.001"/></trkseg></trk>""");
}
