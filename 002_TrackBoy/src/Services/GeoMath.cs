/*
 * Computes the great-circle distance in meters between two latitude/longitude points given in
 * degrees, using the haversine formula on a sphere of radius 6,371 km.
 */
using System;

namespace TrackBoy.Services;

internal static class GeoMath
{
    private const double EarthRadiusMeters = 6_371_000;

    public static double DistanceMeters(double lat1, double lon1, double lat2, double lon2)
    {
        var latDelta = ToRadians(lat2 - lat1);
        var lonDelta = ToRadians(lon2 - lon1);

        var startLat = ToRadians(lat1);
        var endLat = ToRadians(lat2);
        var h = Math.Sin(latDelta / 2) * Math.Sin(latDelta / 2) +
                Math.Cos(startLat) * Math.Cos(endLat) * Math.Sin(lonDelta / 2) * Math.Sin(lonDelta / 2);
        // h is the squared half-chord between the points; c is the central angle in radians, so
        // multiplying by the radius gives the arc length.
        var c = 2 * Math.Atan2(Math.Sqrt(h), Math.Sqrt(1 - h));
        return EarthRadiusMeters * c;
    }

    private static double ToRadians(double degrees) => degrees * Math.PI / 180d;
}
