/*
 * Derives a track's summary statistics (distance, climb and descent, elevation range, start and
 * end times, moving and stopped time, average moving speed) from its point list, world coordinates
 * and segment break indices. Calculate drives everything: it sums distance over a simplified index
 * list, median-smooths elevations, estimates their noise to pick a deadband for counting climb,
 * then hands timing to CalculateTiming. Break indices are shared by all steps so that no distance,
 * elevation change or time interval is counted across a break. Median backs the smoothing, the
 * noise estimate and the gap threshold.
 */
using TrackBoy.Models;

namespace TrackBoy.Services;

/// <summary>
/// 各種統計情報を算出するクラス。
/// </summary>
internal static class TrackStatisticsCalculator
{
    /// <summary>
    /// 水平方向の距離簡素化許容幅（メートル）。
    /// </summary>
    const double DistanceSimplifyToleranceMeters = 5.0;

    /// <summary>
    /// 中央値平滑化の窓点数（各点から前後 2 点、計 5 点）。
    /// </summary>
    const int ElevationSmoothingWindowPoints = 5;

    /// <summary>
    /// 推定ノイズ幅に掛けてデッドバンドを求める倍率（デッドバンド未満の変化は無視）。
    /// </summary>
    const double ElevationDeadbandSigmaMultiplier = 3.0;

    /// <summary>
    /// デッドバンドの下限（メートル）。
    /// </summary>
    const double MinElevationDeadbandMeters = 1.0;

    /// <summary>
    /// デッドバンドの上限（メートル）。
    /// </summary>
    const double MaxElevationDeadbandMeters = 20.0;

    /// <summary>
    /// 静止判定の水平距離しきい値（メートル）。
    /// 記録間隔がしきい値未満で、前の点から5m以内にある場合は静止とみなす。
    /// </summary>
    const double StationaryDistanceThresholdMeters = 5.0;

    /// <summary>
    /// 停止と判定する記録間隔の、間隔中央値に対する倍率。
    /// </summary>
    const double GapThresholdMultiplier = 5.0;

    /// <summary>
    /// 停止と判定する記録間隔のしきい値下限（秒）。
    /// </summary>
    const double MinGapThresholdSeconds = 30.0;

    /// <summary>
    /// 停止と判定する記録間隔のしきい値上限（秒）。
    /// </summary>
    const double MaxGapThresholdSeconds = 300.0;

    /// <summary>
    /// 統計情報を算出する。
    /// </summary>
    /// <param name="points">軌跡の座標列。</param>
    /// <param name="worldCoordinates">軌跡のワールド座標列。</param>
    /// <param name="breakIndices">トラック区切りのポイント索引（昇順）。</param>
    public static TrackStatistics Calculate(
        IReadOnlyList<(double Latitude, double Longitude, double? Elevation, DateTimeOffset? Time)> points,
        IReadOnlyList<(double X, double Y)> worldCoordinates,
        IReadOnlyList<int> breakIndices)
    {
        // Null when there are no breaks; every lookup uses `?.Contains(...) == true`, so a null
        // set reads as "not a break".
        HashSet<int> breaks = breakIndices.Count > 0 ? new HashSet<int>(breakIndices) : null;

        // 総移動距離：簡素化索引上で隣接点間の大圏距離の総和（トラック区切りは除外）
        double totalDistanceMeters = 0;
        IReadOnlyList<int> simplifiedIndices =
            MapGeometry.SimplifyIndicesWithBreaks(worldCoordinates, breakIndices, DistanceSimplifyToleranceMeters);
        for (int i = 1; i < simplifiedIndices.Count; i++)
        {
            int previousIndex = simplifiedIndices[i - 1];
            int currentIndex = simplifiedIndices[i];
            // A kept index that starts a new segment would pair with the last kept point of the
            // previous segment, so that jump is not added.
            if (breaks?.Contains(currentIndex) == true)
            {
                continue;
            }
            (double prevLat, double prevLon, _, _) = points[previousIndex];
            (double curLat, double curLon, _, _) = points[currentIndex];
            totalDistanceMeters += GeoMath.DistanceMeters(prevLat, prevLon, curLat, curLon);
        }

        // 高度：中央値平滑後の高度から推定したノイズ幅に倍率を掛け、上下限でクランプしたものをデッドバンドとする。
        IReadOnlyList<double?> smoothedElevations = MedianSmoothElevation(points, breakIndices);
        double? noiseWidthMeters = EstimateElevationNoiseMeters(smoothedElevations, breaks);
        // Worked values: noise 0.5 m gives 1.5 m; noise 0.2 m gives 0.6 m, raised to 1.0 m; noise
        // 10 m gives 30 m, capped at 20 m; no estimate falls back to 1.0 m.
        double deadbandMeters = noiseWidthMeters is double w
            ? Math.Clamp(w * ElevationDeadbandSigmaMultiplier, MinElevationDeadbandMeters, MaxElevationDeadbandMeters)
            : MinElevationDeadbandMeters;

        double totalAscentMeters = 0;
        double totalDescentMeters = 0;
        double? minElevation = null;
        double? maxElevation = null;
        // Last smoothed height at which climb or descent was counted; differences are measured
        // from it, not from the previous point.
        double? reference = null;

        // 最低・最高（生データ上の min/max）と、平滑化済み高度での累積上昇・下降（トラック区切りはまたがない）
        for (int i = 0; i < points.Count; i++)
        {
            if (i > 0 && breaks?.Contains(i) == true)
            {
                // Starting a new segment drops the reference, so the first smoothed height of the
                // segment becomes the new reference instead of counting the step between segments.
                reference = null;
            }
            double? ele = points[i].Elevation;
            if (ele is double currentEle)
            {
                // The range comes from raw elevations, so a spike that smoothing removes still
                // shows up in the minimum or maximum.
                minElevation = minElevation is double rawMin ? Math.Min(rawMin, currentEle) : currentEle;
                maxElevation = maxElevation is double rawMax ? Math.Max(rawMax, currentEle) : currentEle;
            }
            double? smoothed = smoothedElevations[i];
            if (smoothed is not double v)
            {
                continue;
            }
            if (reference is not double refHeight)
            {
                reference = v;
                continue;
            }
            // Hysteresis: with a 2 m deadband and reference 100, heights 101 and 101.5 add
            // nothing; 102.5 adds 2.5 m of climb and moves the reference to 102.5. Small
            // oscillations never accumulate.
            double diff = v - refHeight;
            if (diff >= deadbandMeters)
            {
                totalAscentMeters += diff;
                reference = v;
            }
            else if (diff <= -deadbandMeters)
            {
                totalDescentMeters += -diff;
                reference = v;
            }
        }

        (DateTimeOffset? startTime, DateTimeOffset? endTime, TimeSpan? movingTime, TimeSpan? totalStoppedTime) = CalculateTiming(points, breaks);

        double totalDistanceKm = totalDistanceMeters / 1000.0;
        // Uses the whole distance, including stretches inside stopped intervals, divided by moving
        // time only; null when moving time is missing or zero.
        double? averageMovingSpeedKmh = movingTime is { } mt && mt > TimeSpan.Zero
            ? totalDistanceKm / mt.TotalHours
            : null;

        return new TrackStatistics(
            totalDistanceKm,
            totalAscentMeters,
            totalDescentMeters,
            minElevation,
            maxElevation,
            startTime,
            endTime,
            movingTime,
            totalStoppedTime,
            averageMovingSpeedKmh);
    }

    /// <summary>
    /// 記録時間等を算出する。
    /// </summary>
    /// <param name="points">軌跡の座標列。</param>
    /// <param name="breaks">トラック区切りのポイント索引集合。</param>
    static (DateTimeOffset? start, DateTimeOffset? end, TimeSpan? moving, TimeSpan? stopped) CalculateTiming(
        IReadOnlyList<(double Latitude, double Longitude, double? Elevation, DateTimeOffset? Time)> points,
        HashSet<int> breaks)
    {
        DateTimeOffset? start = null;
        DateTimeOffset? end = null;
        // Start and end are the earliest and latest timestamps anywhere in the list, not those of
        // the first and last points, so out-of-order times still give the true span.
        foreach ((_, _, _, DateTimeOffset? time) in points)
        {
            if (time is not DateTimeOffset currentTime)
            {
                continue;
            }
            if (start is null || currentTime < start.Value)
            {
                start = currentTime;
            }
            if (end is null || currentTime > end.Value)
            {
                end = currentTime;
            }
        }
        if (start is null)
        {
            // No timestamps at all leaves every timing value null.
            return (null, null, null, null);
        }

        // 2点間の記録間隔（秒）を収集（トラック区切りを跨ぐ間隔は除外）
        List<double> intervals = new List<double>();
        for (int i = 1; i < points.Count; i++)
        {
            if (breaks?.Contains(i) == true)
            {
                continue;
            }
            DateTimeOffset? prev = points[i - 1].Time;
            DateTimeOffset? cur = points[i].Time;
            if (prev is not DateTimeOffset prevTime || cur is not DateTimeOffset curTime)
            {
                continue;
            }
            double intervalSeconds = (curTime - prevTime).TotalSeconds;
            // Zero or negative intervals (repeated or out-of-order times) are left out of the
            // median and, below, out of both totals.
            if (intervalSeconds > 0)
            {
                intervals.Add(intervalSeconds);
            }
        }
        if (intervals.Count == 0)
        {
            // Timestamps exist but no usable interval does, so only start and end are known.
            return (start, end, null, null);
        }

        // 記録間隔の閾値 = 中央値 × 倍率 を、30秒〜300秒にクランプ
        double gapThresholdSeconds = Math.Clamp(
            Median(intervals) * GapThresholdMultiplier,
            MinGapThresholdSeconds,
            MaxGapThresholdSeconds);

        TimeSpan totalStoppedTime = TimeSpan.Zero;
        TimeSpan totalMovingTime = TimeSpan.Zero;

        // 閾値以上の間隔は停止時間。閾値未満の間隔は、静止とみなされれば停止時間、そうでなければ移動時間
        for (int i = 1; i < points.Count; i++)
        {
            if (breaks?.Contains(i) == true)
            {
                continue;
            }
            DateTimeOffset? prev = points[i - 1].Time;
            DateTimeOffset? cur = points[i].Time;
            if (prev is not DateTimeOffset prevTime || cur is not DateTimeOffset curTime)
            {
                continue;
            }
            TimeSpan interval = curTime - prevTime;
            if (interval <= TimeSpan.Zero)
            {
                continue;
            }
            // A long gap counts as stopped whatever distance was covered during it.
            if (interval.TotalSeconds >= gapThresholdSeconds)
            {
                totalStoppedTime += interval;
                continue;
            }
            (double prevLat, double prevLon, _, _) = points[i - 1];
            (double curLat, double curLon, _, _) = points[i];
            double distance = GeoMath.DistanceMeters(prevLat, prevLon, curLat, curLon);
            // A short interval whose two points are within 5 m of each other counts as standing
            // still.
            bool isStationary = distance <= StationaryDistanceThresholdMeters;
            if (isStationary)
            {
                totalStoppedTime += interval;
            }
            else
            {
                totalMovingTime += interval;
            }
        }
        // Moving plus stopped can be less than end minus start, since intervals across breaks,
        // with a missing time, or non-positive are skipped.
        return (start, end, totalMovingTime, totalStoppedTime);
    }

    /// <summary>
    /// 高度を中央値平滑化する（各点から前後2点ずつ、計5点。トラック区切りは跨がない）。データ位置の索引数は変えない。
    /// </summary>
    /// <param name="points">軌跡の座標列。</param>
    /// <param name="breakIndices">トラック区切りのポイント索引（昇順）。先頭点は含めない。</param>
    static IReadOnlyList<double?> MedianSmoothElevation(
        IReadOnlyList<(double Latitude, double Longitude, double? Elevation, DateTimeOffset? Time)> points,
        IReadOnlyList<int> breakIndices)
    {
        int halfWindow = ElevationSmoothingWindowPoints / 2;
        double?[] smoothed = new double?[points.Count];
        int segmentStart = 0;
        // Appending the point count makes the last segment run to the end, giving half-open ranges
        // [segmentStart, segmentSentinelEnd).
        foreach (int segmentSentinelEnd in breakIndices.Append(points.Count))
        {
            // A break at 0 or a repeated break index yields an empty range, which is skipped.
            if (segmentSentinelEnd <= segmentStart)
            {
                segmentStart = segmentSentinelEnd;
                continue;
            }
            for (int i = segmentStart; i < segmentSentinelEnd; i++)
            {
                // Points without elevation stay null in the result, keeping it aligned index for
                // index with the points.
                if (points[i].Elevation is not double)
                {
                    continue;
                }
                // The window is clipped to the segment, so the first point of a segment uses only
                // itself and the two after it (3 values).
                int windowStart = Math.Max(segmentStart, i - halfWindow);
                int windowEndExclusive = Math.Min(segmentSentinelEnd, i + halfWindow + 1);
                List<double> valuesInWindow = new List<double>();
                for (int j = windowStart; j < windowEndExclusive; j++)
                {
                    if (points[j].Elevation is double v)
                    {
                        valuesInWindow.Add(v);
                    }
                }
                // The window always contains point i's own elevation, so Median never gets an
                // empty list. Example: 100, 101, 150, 102, 103 around 150 sorts to 100, 101, 102,
                // 103, 150, giving 102 and removing the spike.
                smoothed[i] = Median(valuesInWindow);
            }
            segmentStart = segmentSentinelEnd;
        }
        return smoothed;
    }

    /// <summary>
    /// 平滑化済み高度から、推定ノイズ標準偏差を算出する。
    /// σ = 1.4826 · MAD(Δ₂) / √6 。1.4826 はガウス分布の MAD→標準偏差の換算。Δ₂ は連続した 3 点の高度の二階差分。
    /// </summary>
    /// <param name="smoothedElevations">中央値平滑化済みの高度列。</param>
    /// <param name="breaks">トラック区切りのポイント索引集合。</param>
    static double? EstimateElevationNoiseMeters(
        IReadOnlyList<double?> smoothedElevations,
        HashSet<int> breaks)
    {
        List<double> secondDiffs = new List<double>();
        for (int i = 1; i < smoothedElevations.Count - 1; i++)
        {
            // A break at i or at i+1 means the triple i-1, i, i+1 spans two segments.
            if (breaks?.Contains(i) == true || breaks?.Contains(i + 1) == true)
            {
                continue;
            }
            if (smoothedElevations[i - 1] is not double prev ||
                smoothedElevations[i] is not double cur ||
                smoothedElevations[i + 1] is not double next)
            {
                continue;
            }
            secondDiffs.Add(next - 2.0 * cur + prev);
        }
        // Fewer than three differences give no estimate, and Calculate then uses the minimum
        // deadband.
        if (secondDiffs.Count < 3)
        {
            return null;
        }

        double median = Median(secondDiffs);
        double medianAbsoluteDeviation = Median(secondDiffs.Select(d => Math.Abs(d - median)));
        // For independent noise of deviation σ, a second difference has variance (1 + 4 + 1)σ² =
        // 6σ², hence the division by √6.
        return 1.4826 * medianAbsoluteDeviation / Math.Sqrt(6);
    }

    /// <summary>
    /// 数値の列の中央値を求める。
    /// </summary>
    static double Median(IEnumerable<double> values)
    {
        // Sorts a copy, leaving the caller's list in its original order.
        List<double> sorted = values.OrderBy(v => v).ToList();
        int count = sorted.Count;
        if (count % 2 == 1)
        {
            return sorted[count / 2];
        }
        // Even counts average the two middle values; with four values, sorted[1] and sorted[2].
        return (sorted[count / 2 - 1] + sorted[count / 2]) / 2.0;
    }
}
