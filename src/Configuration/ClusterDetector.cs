/*
 * Turns one frame of range samples into clusters of nearby points. Detect keeps the samples inside
 * a range window and converts each to a point with its absolute step index via the scan settings.
 * It then walks neighbouring points and ends a run wherever the step gap or the distance gap is
 * too large. AddCluster discards runs whose size or bounding-box diagonal falls outside the
 * options' limits. The point buffer is reused, so Points shows only the points from the latest
 * Detect call.
 */
using LaserTrack.Processing;

namespace Configuration
{
    public sealed class ClusterDetector
    {
        /// <summary>
        /// Cleared at the start of each Detect rather than reallocated.
        /// </summary>
        private readonly List<(int Index, Vec2 Point)> points = new List<(int Index, Vec2 Point)>(512);

        public IReadOnlyList<(int Index, Vec2 Point)> Points => points;

        public List<Cluster> Detect(SampleFrame frame, ScanSettings settings, ClusterOptions options)
        {
            points.Clear();
            var clusters = new List<Cluster>();
            // An option of zero or less falls back to the settings limit, e.g. MinRangeMm 0 uses
            // settings.MinRange.
            double minRange = options.MinRangeMm > 0 ? options.MinRangeMm : settings.MinRange;
            double maxRange = options.MaxRangeMm > 0 ? options.MaxRangeMm : settings.MaxRange;

            for (int i = 0; i < frame.Samples.Length; i++)
            {
                int range = frame.Samples[i];
                // Zero or negative readings are skipped, and both window bounds are inclusive:
                // with a minimum of 100, a reading of 100 is kept.
                if (range > 0 && !(range < minRange) && !(range > maxRange))
                {
                    // Adding Offset turns the position in Samples into the absolute step index.
                    int index = frame.Offset + i;
                    points.Add((index, settings.ToPoint(index, range)));
                }
            }

            if (points.Count == 0) return clusters;

            int start = 0;
            // The loop runs one step past the last point so the final run is flushed when i equals
            // Count.
            for (int i = 1; i <= points.Count; i++)
            {
                bool split = i == points.Count;
                if (!split)
                {
                    var prev = points[i - 1];
                    var cur = points[i];
                    // E.g. indices 10 and 17 with MaxGapSteps 6 give a gap of 7, which splits.
                    bool stepGap = cur.Index - prev.Index > options.MaxGapSteps;
                    bool distanceGap = cur.Point.DistanceTo(prev.Point) > options.MaxGapMm;
                    split = stepGap || distanceGap;
                }
                if (split)
                {
                    // The run covers the half-open range [start, i) of points.
                    AddCluster(start, i, options, clusters);
                    start = i;
                }
            }
            return clusters;
        }

        private void AddCluster(int start, int end, ClusterOptions options, List<Cluster> clusters)
        {
            int count = end - start;
            // Both count limits are inclusive; a rejected run is dropped with no record.
            if (count < options.MinClusterPoints || count > options.MaxClusterPoints) return;

            double sumX = 0, sumY = 0;
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            for (int i = start; i < end; i++)
            {
                Vec2 p = points[i].Point;
                sumX += p.X;
                sumY += p.Y;
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
            }

            var centroid = new Vec2(sumX / count, sumY / count);
            double width = maxX - minX;
            double height = maxY - minY;
            // E.g. a 30 by 40 box gives a diameter of 50.
            double diameter = Math.Sqrt(width * width + height * height);
            // The width limits are checked against this diagonal, not against width or height
            // alone.
            if (diameter < options.MinWidthMm || diameter > options.MaxWidthMm) return;

            // SensorIndex and SensorMask keep their default of zero here.
            clusters.Add(new Cluster
            {
                Centroid = centroid,
                MeanPoint = centroid,
                PointCount = count,
                Diameter = diameter,
                FirstIndex = points[start].Index,
                LastIndex = points[end - 1].Index,
            });
        }
    }
}
