/*
 * Looks up place names through the Nominatim search service and turns the JSON reply into
 * MapSearchResult values. Each call builds one GET request on a shared client with a timeout.
 * Entries whose coordinates will not parse are dropped. Any failure other than a cancellation the
 * caller asked for yields an empty list.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace TrackBoy.Services;

internal static class MapSearchService
{
    private const int MaxResults = 8;

    private static readonly HttpClient httpClient = CreateHttpClient();

    public static async Task<IReadOnlyList<MapSearchResult>> SearchAsync(
        string query,
        CancellationToken cancellationToken)
    {
        try
        {
            // Asks for at most MaxResults hits in the jsonv2 format, with German-language names.
            string url =
                $"{ServiceHost.Or("https://nominatim.openstreetmap.org")}/search?q={Uri.EscapeDataString(query)}&format=jsonv2&limit={MaxResults}" +
                "&accept-language=de";

            using HttpResponseMessage response = await httpClient.GetAsync(url, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return [];

            // The JSON defaults used here match property names without regard to case, which is
            // how Lat, Lon and Boundingbox bind to the lowercase fields.
            NominatimResult[]? results = await response.Content.ReadFromJsonAsync<NominatimResult[]>(cancellationToken);
            if (results is null)
                return [];

            return results
                .Select(ToMapSearchResult)
                .Where(r => r is not null)
                .Select(r => r!.Value)
                .ToList();
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return [];
        }
    }

    private static MapSearchResult? ToMapSearchResult(NominatimResult result)
    {
        // The service sends coordinates as strings, so they are parsed with the invariant culture
        // so that a decimal point reads the same under any system culture.
        if (!double.TryParse(result.Lat, NumberStyles.Float, CultureInfo.InvariantCulture, out double latitude) ||
            !double.TryParse(result.Lon, NumberStyles.Float, CultureInfo.InvariantCulture, out double longitude))
        {
            return null;
        }

        return new MapSearchResult(
            result.DisplayName ?? $"{latitude:F5}, {longitude:F5}",
            latitude,
            longitude,
            ToBoundingBox(result.Boundingbox));
    }

    private static MapSearchBoundingBox? ToBoundingBox(string[]? box)
    {
        // The box array is read in the order south, north, west, east. Any other length, or any
        // value that fails to parse, leaves the result without a bounding box.
        if (box is not { Length: 4 })
            return null;

        if (!double.TryParse(box[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double south) ||
            !double.TryParse(box[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double north) ||
            !double.TryParse(box[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double west) ||
            !double.TryParse(box[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double east))
        {
            return null;
        }

        return new MapSearchBoundingBox(south, north, west, east);
    }

    private static HttpClient CreateHttpClient()
    {
        // One client is shared by all searches. Its 8-second timeout ends a slow request, which
        // then lands in the catch in SearchAsync.
        HttpClient client = new()
        {
            Timeout = TimeSpan.FromSeconds(8),
        };

        client.DefaultRequestHeaders.UserAgent.ParseAdd("TrackBoy/1.0 (GPS track viewer)");
        return client;
    }

    private sealed class NominatimResult
    {
        [JsonPropertyName("display_name")]
        public string? DisplayName { get; set; }

        public string? Lat { get; set; }

        public string? Lon { get; set; }

        public string[]? Boundingbox { get; set; }
    }
}
