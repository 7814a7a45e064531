// Part of the local stand-in for the place search and elevation web services (see Program.cs).
using System.Globalization;

/// <summary>
/// The stand-in's routes, each a real lookup in its data file.
/// </summary>
public static class GeoServices
{
    /// <summary>
    /// How far the nearest height sample may lie, in metres.
    /// </summary>
    private const double MaxSampleDistanceMeters = 5000;

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var places = ReadCsv("places.csv");
        var lv95Heights = ReadCsv("heights-lv95.csv");
        var wgs84Heights = ReadCsv("heights-wgs84.csv");

        // Places whose name holds every word of q, case-insensitively, at most limit of them.
        app.MapGet("/search", (string q, int? limit) =>
        {
            var words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return places
                .Where(place => words.All(word => place.Name.Contains(word, StringComparison.OrdinalIgnoreCase)))
                .Take(limit ?? 10)
                .Select(place => new
                {
                    display_name = place.Name,
                    lat = Format(place.Values[0]),
                    lon = Format(place.Values[1]),
                    boundingbox = place.Values[2..6].Select(Format).ToArray(),
                });
        });

        // The nearest LV95 sample (easting, northing in metres).
        app.MapGet("/rest/services/height", (double easting, double northing) =>
        {
            var sample = Nearest(lv95Heights, s => Math.Sqrt(Math.Pow(s[0] - easting, 2) + Math.Pow(s[1] - northing, 2)));
            return sample is null ? Results.BadRequest() : Results.Ok(new { height = Format(sample[2]) });
        });

        // The nearest WGS84 sample (latitude, longitude in degrees).
        app.MapGet("/v1/elevation", (double latitude, double longitude) =>
        {
            var sample = Nearest(wgs84Heights, s => DistanceMeters(s[0], s[1], latitude, longitude));
            return sample is null ? Results.BadRequest() : Results.Ok(new { elevation = new[] { sample[2] } });
        });

        return app;
    }

    private static double[]? Nearest(IEnumerable<(string Name, double[] Values)> samples, Func<double[], double> distance) =>
        samples.Select(s => (s.Values, Distance: distance(s.Values)))
            .Where(s => s.Distance <= MaxSampleDistanceMeters)
            .OrderBy(s => s.Distance)
            .Select(s => s.Values)
            .FirstOrDefault();

    /// <summary>
    /// Great-circle distance on a sphere of the Earth's mean radius.
    /// </summary>
    private static double DistanceMeters(double lat1, double lon1, double lat2, double lon2)
    {
        double ToRadians(double degrees) => degrees * Math.PI / 180;
        double h = Math.Pow(Math.Sin(ToRadians(lat2 - lat1) / 2), 2)
            + Math.Cos(ToRadians(lat1)) * Math.Cos(ToRadians(lat2)) * Math.Pow(Math.Sin(ToRadians(lon2 - lon1) / 2), 2);
        return 2 * 6_371_000 * Math.Asin(Math.Sqrt(h));
    }

    private static string Format(double value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads a CSV file with a header line. In places.csv the name comes first and may hold commas;
    /// in the height files there is no name. The numbers are the last columns.
    /// </summary>
    private static List<(string Name, double[] Values)> ReadCsv(string fileName)
    {
        var lines = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, fileName));
        int numberCount = lines[0].Split(',').Length - (lines[0].StartsWith("name,") ? 1 : 0);
        return lines.Skip(1)
            .Where(line => line.Trim().Length > 0)
            .Select(line => line.Split(','))
            .Select(fields => (
                string.Join(",", fields[..^numberCount]),
                fields[^numberCount..].Select(f => double.Parse(f, CultureInfo.InvariantCulture)).ToArray()))
            .ToList();
    }
}
