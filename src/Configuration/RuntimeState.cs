/*
 * Defines runtime data: cluster tuning options read from and written to JSON under fixed names, a
 * per-sensor frame snapshot, a tracked object, and a recording that bundles frames, tracks,
 * screens and zones with a rate and count.
 */
using System.Text.Json.Serialization;
using LaserTrack.Processing;

namespace Configuration
{
    public sealed class ClusterOptions
    {
        /// <summary>
        /// Range limits start at zero, which ClusterDetector reads as "use the scan settings".
        /// </summary>
        private double _minRangeMm, _maxRangeMm;
        /// <summary>
        /// Neighbours more than 6 steps or 150 mm apart start a new cluster.
        /// </summary>
        private int _maxGapSteps = 6;
        private double _maxGapMm = 150.0;
        /// <summary>
        /// By default a cluster may hold 1 to 250 points.
        /// </summary>
        private int _minClusterPoints = 1, _maxClusterPoints = 250;
        /// <summary>
        /// By default the bounding-box diagonal may be 0 to 800.
        /// </summary>
        private double _minWidthMm, _maxWidthMm = 800.0;

        /// <summary>
        /// Each JSON name equals the C# name, so renaming a property keeps its JSON key.
        /// </summary>
        [JsonPropertyName("MinRangeMm")] public double MinRangeMm { get => _minRangeMm; set => _minRangeMm = value; }
        [JsonPropertyName("MaxRangeMm")] public double MaxRangeMm { get => _maxRangeMm; set => _maxRangeMm = value; }
        [JsonPropertyName("MaxGapSteps")] public int MaxGapSteps { get => _maxGapSteps; set => _maxGapSteps = value; }
        [JsonPropertyName("MaxGapMm")] public double MaxGapMm { get => _maxGapMm; set => _maxGapMm = value; }
        [JsonPropertyName("MinClusterPoints")] public int MinClusterPoints { get => _minClusterPoints; set => _minClusterPoints = value; }
        [JsonPropertyName("MaxClusterPoints")] public int MaxClusterPoints { get => _maxClusterPoints; set => _maxClusterPoints = value; }
        [JsonPropertyName("MinWidthMm")] public double MinWidthMm { get => _minWidthMm; set => _minWidthMm = value; }
        [JsonPropertyName("MaxWidthMm")] public double MaxWidthMm { get => _maxWidthMm; set => _maxWidthMm = value; }
    }

    public sealed class ScanFrame
    {
        /// <summary>
        /// Required members must all be set in the object initializer, or the code does not
        /// compile.
        /// </summary>
        public required int Index;
        public required string Label;
        public required bool IsActive;
        public required bool IsEnabled;
        public required SensorConfig Source;
        public required ScanSettings Geometry;
        public Status State;
        public string? StatusMessage;
        public double Fps;
        public SampleFrame? Scan;
        /// <summary>
        /// Points and Clusters start as empty arrays, so readers need no null check.
        /// </summary>
        public (int Index, Vec2 Point)[] Points = System.Array.Empty<(int, Vec2)>();
        public IReadOnlyList<Cluster> Clusters = System.Array.Empty<Cluster>();
    }

    public sealed class Track2
    {
        public int Id;
        public Vec2 Position;
        public double Extent;
        public bool IsNew;
        public bool IsMatched;
        public int Hits;
        public Vec2 ScreenPoint;
        /// <summary>
        /// Starts at -1, unlike the other integer fields, which start at zero.
        /// </summary>
        public int Screen = -1;
    }

    public sealed class Recording
    {
        public required IReadOnlyList<ScanFrame> Frames;
        public required IReadOnlyList<Track2> Tracks;
        public required IReadOnlyList<ScreenConfig> Screens;
        public required IReadOnlyList<SensorZone> Zones;
        public double Fps;
        public int LiveCount;
    }
}
