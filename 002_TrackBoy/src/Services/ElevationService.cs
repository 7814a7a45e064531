using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TrackBoy.Services;

/// <summary>
/// Возвращает высоту над уровнем моря для заданной точки:
/// швейцарские точки — высочайшей точностью через swisstopo API (свободный, без ключа),
/// все остальные — через Open-Meteo (SRTM, бесплатно).
/// </summary>
internal static class ElevationService
{
    /// <summary>
    /// One shared client for all lookups; the 5 second timeout turns a slow service into a null
    /// result rather than a stalled caller.
    /// </summary>
    private static readonly HttpClient httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(5),
    };

    // Грубый ограничивающий прямоугольник Швейцарии
    private const double SwitzerlandMinLat = 45.7;
    /// <summary>
    /// The box is coarser than the border, so nearby points in neighbouring countries also go to
    /// swisstopo, which LV95 can still express.
    /// </summary>
    private const double SwitzerlandMaxLat = 47.9;
    private const double SwitzerlandMinLon = 5.9;
    private const double SwitzerlandMaxLon = 10.6;

    /// <summary>
    /// Возвращает высоту в метрах над уровнем моря для заданной точки или null, если запрос не удался.
    /// </summary>
    public static async Task<double?> GetElevationAsync(double lat, double lon, CancellationToken cancellationToken)
    {
        // Timeouts, network errors and bad JSON all become null, but a cancellation requested by
        // the caller still propagates.
        try
        {
            // The Swiss service is preferred where it applies; there is no fallback to Open-Meteo
            // when it returns null.
            if (IsInSwitzerland(lat, lon))
                return await GetSwisstopoElevationAsync(lat, lon, cancellationToken);

            return await GetOpenMeteoElevationAsync(lat, lon, cancellationToken);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    private static bool IsInSwitzerland(double lat, double lon) =>
        lat >= SwitzerlandMinLat && lat <= SwitzerlandMaxLat &&
        lon >= SwitzerlandMinLon && lon <= SwitzerlandMaxLon;

    /// <summary>
    /// swisstopo REST API: https://api3.geo.admin.ch/rest/services/height
    /// Координаты должны быть в системе CH1903+/LV95 (EPSG:2056).
    /// </summary>
    private static async Task<double?> GetSwisstopoElevationAsync(double lat, double lon, CancellationToken cancellationToken)
    {
        // The height service takes LV95 metres, not degrees, hence sr=2056.
        var (easting, northing) = ToLV95(lat, lon);
        var url = ServiceHost.Or("https://api3.geo.admin.ch") + "/rest/services/height" +
                  $"?easting={ToInvariantString(easting)}&northing={ToInvariantString(northing)}&sr=2056";

        using var response = await httpClient.GetAsync(url, cancellationToken);
        if (!response.IsSuccessStatusCode) return null;

        var body = await response.Content.ReadFromJsonAsync<SwisstopoHeightResponse>(cancellationToken: cancellationToken);
        if (body?.Height is null) return null;
        // The height arrives as text, so it is parsed with the invariant culture to accept a dot
        // as the decimal separator.
        if (!double.TryParse(body.Height, NumberStyles.Float, CultureInfo.InvariantCulture, out var height)) return null;
        return height;
    }

    /// <summary>
    /// Компактный перевод WGS84 в Swiss LV95 (EPSG:2056), приближённые формулы swisstopo.
    /// </summary>
    private static (double East, double North) ToLV95(double lat, double lon)
    {
        // Переводим градусы во вспомогательные величины в единицах 10000 угловых секунд (как у swisstopo)
        var latA = (lat * 3600 - 169028.66) / 10000;
        // Example: lon 7.4386 gives (26778.96 - 26782.5) / 10000 ≈ -0.000354, so points near this
        // meridian have lonA close to zero.
        var lonA = (lon * 3600 - 26782.5) / 10000;

        // Polynomial approximation in the auxiliary values; accuracy falls off away from
        // Switzerland.
        var east = 2_600_072.37
            + 211_455.93 * lonA
            - 10_938.51 * lonA * latA
            - 0.36 * lonA * latA * latA
            - 44.54 * lonA * lonA * lonA;

        var north = 1_200_147.07
            + 308_807.95 * latA
            + 3_745.25 * lonA * lonA
            + 76.63 * latA * latA
            - 194.56 * lonA * lonA * latA
            + 119.79 * latA * latA * latA;

        return (east, north);
    }

    private static async Task<double?> GetOpenMeteoElevationAsync(double lat, double lon, CancellationToken cancellationToken)
    {
        // Invariant formatting keeps the decimal point a dot in the query string under any system
        // culture.
        var url = $"{ServiceHost.Or("https://api.open-meteo.com")}/v1/elevation?latitude={ToInvariantString(lat)}&longitude={ToInvariantString(lon)}";

        using var response = await httpClient.GetAsync(url, cancellationToken);
        if (!response.IsSuccessStatusCode) return null;

        var body = await response.Content.ReadFromJsonAsync<OpenMeteoElevationResponse>(cancellationToken: cancellationToken);
        // The service returns an array even for one coordinate; only the first entry is used, and
        // an empty or missing array yields null.
        return body?.Elevation is { Length: > 0 } elevations ? elevations[0] : null;
    }

    private static string ToInvariantString(double value) =>
        value.ToString(CultureInfo.InvariantCulture);

    private sealed class SwisstopoHeightResponse
    {
        /// <summary>Высота как строка.</summary>
        public string? Height { get; set; }
    }

    private sealed class OpenMeteoElevationResponse
    {
        public double[]? Elevation { get; set; }
    }
}
