/*
 * Holds the application's saved settings for sensors, screens, zones, detection, tracking and
 * output, and moves them to and from an indented JSON file. Load reads the file at the given or
 * active path. When the file is absent, unreadable or deserializes to null, it falls back to a new
 * default object, and in every case it runs Normalize, which replaces null sections and clamps
 * numbers into fixed ranges. Save writes the object back with the same serializer options,
 * creating the folder first. Three private converters store the Alignment, Polarity and ZoneMode
 * enums as fixed strings instead of numbers. SensorConfig and ScreenConfig copy their settings
 * field by field through Clone and CopyFrom.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using LaserTrack.Processing;

namespace Configuration;

/// <summary>
/// One sensor's connection settings (host and TCP port, or serial port and baud), its placement and
/// mirroring in world millimetres, and its per-sensor touch thresholds.
/// </summary>
public sealed class SensorConfig
{
    [JsonPropertyName("Name")]  public string Name { get; set; } = StringCodec.Decode("CT4yLjEtQFA=");
    [JsonPropertyName("Type")]  public Alignment SensorType { get; set; }
    [JsonPropertyName("ModelPreset")] public string ModelPreset { get; set; } = "";

    [JsonPropertyName("Host")]    public string Host { get; set; } = "";
    /// <summary>
    /// Normalize resets any value outside 1..65535 to this same default.
    /// </summary>
    [JsonPropertyName("TcpPort")] public int TcpPort { get; set; } = 10940;

    [JsonPropertyName("ComPort")] public string ComPort { get; set; } = StringCodec.Decode("GRQRbg==");
    [JsonPropertyName("Baud")]    public int Baud { get; set; } = 115200;
    [JsonPropertyName("SendScip2Switch")] public bool SendScip2Switch { get; set; }

    [JsonPropertyName("PosX")]        public double PosX { get; set; }
    [JsonPropertyName("PosY")]        public double PosY { get; set; }
    /// <summary>
    /// Stored in degrees; RotationRad converts on each read, so 90 becomes π/2 ≈ 1.5708.
    /// </summary>
    [JsonPropertyName("RotationDeg")] public double RotationDeg { get; set; }
    [JsonPropertyName("Mirror")]      public bool Mirror { get; set; }
    [JsonPropertyName("Enabled")]     public bool Enabled { get; set; } = true;

    /// <summary>Bilateral pre-filter: drop rays with anomalous range. Default off.</summary>
    [JsonPropertyName("BilateralFilter")] public bool BilateralFilter { get; set; }

    /// <summary>Maximum deviation [mm] for a finger to become a touch. Default 50mm.</summary>
    [JsonPropertyName("MaxTouchDeviationMm")] public double MaxTouchDeviationMm { get; set; } = 50.0;
    /// <summary>Min segment points for a finger to be touch-eligible.</summary>
    [JsonPropertyName("MinTouchSegments")] public int MinTouchSegments { get; set; } = 3;
    /// <summary>Min frames a finger must persist before turning into a touch.</summary>
    [JsonPropertyName("MinTouchAge")] public int MinTouchAge { get; set; } = 3;

    /// <summary>
    /// Computed from PosX and PosY and has no setter, so it is written to JSON but never read back;
    /// PosX and PosY remain the stored source.
    /// </summary>
    [JsonPropertyName("Pos")] public Vec2 Position => new(PosX, PosY);
    [JsonPropertyName("RotationRad")] public double RotationRad => RotationDeg * Math.PI / 180.0;

    /// <summary>Sensor point → world (stage) coordinates [mm].</summary>
    public Vec2 TransformPoint(Vec2 local)
    {
        // The X flip happens in the sensor's own frame before rotation, and translation comes
        // last. Example with rotation 0: local (10, 5), Mirror on and position (100, 200) give p =
        // (-10, 5) and a world point of (90, 205).
        Vec2 p = Mirror ? new Vec2(-local.X, local.Y) : local;
        return Position + p.Rotate(RotationRad);
    }

    /// <summary>
    /// Copies every stored property but not the computed Position and RotationRad. Any new stored
    /// property must be added here and in CopyFrom, or it is silently lost when settings are
    /// copied.
    /// </summary>
    public SensorConfig Clone() => new()
    {
        Name = Name, SensorType = SensorType, ModelPreset = ModelPreset,
        Host = Host, TcpPort = TcpPort,
        ComPort = ComPort, Baud = Baud, SendScip2Switch = SendScip2Switch,
        PosX = PosX, PosY = PosY, RotationDeg = RotationDeg, Mirror = Mirror, Enabled = Enabled,
        BilateralFilter = BilateralFilter,
        MaxTouchDeviationMm = MaxTouchDeviationMm,
        MinTouchSegments = MinTouchSegments,
        MinTouchAge = MinTouchAge
    };

    /// <summary>
    /// Overwrites this instance in place, so code already holding a reference to it sees the new
    /// values without swapping objects.
    /// </summary>
    public void CopyFrom(SensorConfig o)
    {
        Name = o.Name; SensorType = o.SensorType; ModelPreset = o.ModelPreset;
        Host = o.Host; TcpPort = o.TcpPort;
        ComPort = o.ComPort; Baud = o.Baud; SendScip2Switch = o.SendScip2Switch;
        PosX = o.PosX; PosY = o.PosY; RotationDeg = o.RotationDeg; Mirror = o.Mirror; Enabled = o.Enabled;
        BilateralFilter = o.BilateralFilter;
        MaxTouchDeviationMm = o.MaxTouchDeviationMm;
        MinTouchSegments = o.MinTouchSegments;
        MinTouchAge = o.MinTouchAge;
    }
}

/// <summary>
/// A screen's rectangle on the stage in millimetres, with its pixel size, shape, margin and the
/// sensors that feed it, given as indexes into AppConfig.Sensors.
/// </summary>
public sealed class ScreenConfig
{
    [JsonPropertyName("Name")]       public string Name { get; set; } = StringCodec.Decode("CTguODsxQFA=");
    [JsonPropertyName("CenterX")]    public double CenterX { get; set; }
    [JsonPropertyName("CenterY")]    public double CenterY { get; set; }
    [JsonPropertyName("WidthMm")]    public double WidthMm { get; set; } = 1000;
    [JsonPropertyName("HeightMm")]   public double HeightMm { get; set; } = 600;
    [JsonPropertyName("RotationDeg")] public double RotationDeg { get; set; }
    [JsonPropertyName("Shape")]      public Polarity Shape { get; set; }
    [JsonPropertyName("MarginMm")]   public double MarginMm { get; set; }   // proximity tolerance
    [JsonPropertyName("PixelW")]     public int PixelW { get; set; } = 1920;
    [JsonPropertyName("PixelH")]     public int PixelH { get; set; } = 1080;
    /// <summary>
    /// Normalize drops indexes that are out of range for the sensor list, and turns an empty list
    /// into one naming every sensor.
    /// </summary>
    [JsonPropertyName("Sensors")]    public List<int> SensorIndices { get; set; } = new();

    public ScreenConfig Clone() => new()
    {
        Name = Name, CenterX = CenterX, CenterY = CenterY, WidthMm = WidthMm, HeightMm = HeightMm,
        RotationDeg = RotationDeg, Shape = Shape, MarginMm = MarginMm, PixelW = PixelW, PixelH = PixelH,
        SensorIndices = new List<int>(SensorIndices)
    };

    public void CopyFrom(ScreenConfig o)
    {
        Name = o.Name; CenterX = o.CenterX; CenterY = o.CenterY; WidthMm = o.WidthMm; HeightMm = o.HeightMm;
        RotationDeg = o.RotationDeg; Shape = o.Shape; MarginMm = o.MarginMm; PixelW = o.PixelW; PixelH = o.PixelH;
        // Builds a new list rather than sharing the source's, so later edits to either screen's
        // indexes stay separate.
        SensorIndices = new List<int>(o.SensorIndices);
    }
}

/// <summary>
/// Targets for TUIO and raw OSC output. Normalize resets ports outside 1..65535 to 3333 and 8000.
/// </summary>
public sealed class OutputConfig
{
    [JsonPropertyName("TouchEnabled")] public bool TouchEnabled { get; set; }
    [JsonPropertyName("TuioEnabled")]  public bool TuioEnabled { get; set; } = true;
    [JsonPropertyName("TuioHost")]     public string TuioHost { get; set; } = "";
    [JsonPropertyName("TuioPort")]     public int TuioPort { get; set; } = 3333;
    /// <summary>
    /// Defaults to the same decoded string that AppDataFolder uses as its folder name.
    /// </summary>
    [JsonPropertyName("TuioSource")]   public string TuioSource { get; set; } = StringCodec.Decode("FjovOCwLEgABCA==");

    [JsonPropertyName("RawOscEnabled")] public bool RawOscEnabled { get; set; }
    [JsonPropertyName("RawOscHost")]    public string RawOscHost { get; set; } = "";
    [JsonPropertyName("RawOscPort")]    public int RawOscPort { get; set; } = 8000;
    [JsonPropertyName("RawOscAddress")] public string RawOscAddress { get; set; } = "";
    [JsonPropertyName("RawOscBundled")] public bool RawOscBundled { get; set; } = true;
}

/// <summary>
/// Root of the JSON document. Every section is replaced when null and range-checked by Normalize
/// after loading.
/// </summary>
public sealed class AppConfig
{
    [JsonPropertyName("Sensors")]    public List<SensorConfig> Sensors { get; set; } = new();
    [JsonPropertyName("Screens")]    public List<ScreenConfig> Screens { get; set; } = new();
    [JsonPropertyName("Zones")]      public List<SensorZone> Zones { get; set; } = new();
    [JsonPropertyName("Detection")]  public ClusterOptions Detection { get; set; } = new();
    [JsonPropertyName("Tracker")]    public TrackerSettings Tracker { get; set; } = new();
    [JsonPropertyName("Output")]     public OutputConfig Output { get; set; } = new();
    /// <summary>
    /// Normalize clamps this to 0..3000.
    /// </summary>
    [JsonPropertyName("MergeWorldMm")] public double MergeWorldMm { get; set; } = 85.0;
    /// <summary>
    /// Normalize clamps this to 10..240 frames per second.
    /// </summary>
    [JsonPropertyName("FusionFps")]  public int FusionFps { get; set; } = 60;
    [JsonPropertyName("MinimizeToTray")] public bool MinimizeToTray { get; set; }
    [JsonPropertyName("CloseToTray")]    public bool CloseToTray { get; set; }
    [JsonPropertyName("StartMinimized")] public bool StartMinimized { get; set; }
    [JsonPropertyName("Autoplay")]       public bool Autoplay { get; set; }
    [JsonPropertyName("AutoReconnect")]  public bool AutoReconnect { get; set; } = true;

    // ---------------------------------------------------------------
    #region Persistence

    [JsonIgnore]
    public static string AppDataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     StringCodec.Decode("FjovOCwLEgABCA=="));

    /// <summary>
    /// A fixed file name inside AppDataFolder; ConfigPath starts out as this value.
    /// </summary>
    [JsonIgnore]
    public static string DefaultConfigPath => Path.Combine(AppDataFolder, StringCodec.Decode("OTQyOzc4TgsRDAo="));

    /// <summary>Active config path (the default config file unless set).</summary>
    [JsonIgnore] public static string ConfigPath { get; set; } = DefaultConfigPath;

    /// <summary>
    /// Resolves a profile name (or path) to a JSON path. A rooted path or one ending in
    /// .json is made absolute; a plain name is placed in the app-data folder.
    /// </summary>
    public static string ResolvePath(string nameOrPath)
    {
        // Trimming first means a blank or whitespace-only name resolves to the default file.
        nameOrPath = nameOrPath.Trim();
        if (nameOrPath.Length == 0) return DefaultConfigPath;
        // A rooted path or a ".json" name is returned as a full path, and a relative one is
        // resolved against the current directory. Example: "stage" becomes
        // AppDataFolder\stage.json, while "sub\stage.json" is resolved under the working
        // directory.
        if (System.IO.Path.IsPathRooted(nameOrPath) || nameOrPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            return System.IO.Path.GetFullPath(nameOrPath);
        return Path.Combine(AppDataFolder, nameOrPath + ".json");   // flat — one folder, no subdir
    }

    public static AppConfig Load(string? path = null)
    {
        // With no argument, the active ConfigPath is used rather than always the default.
        path ??= ConfigPath;
        try
        {
            if (File.Exists(path))
            {
                string json = File.ReadAllText(path);
                // Uses s_json so the enum converters apply. A value they cannot read throws, and
                // the catch below then returns defaults for the whole file.
                AppConfig? cfg = JsonSerializer.Deserialize<AppConfig>(json, s_json);
                if (cfg != null) return cfg.Normalize();
            }
        }
        catch { /* fall through to defaults */ }
        // The defaults also pass through Normalize, so callers always receive an object that has
        // been through the same checks.
        return new AppConfig().Normalize();
    }

    public void Save(string? path = null)
    {
        path ??= ConfigPath;
        string dir = Path.GetDirectoryName(path)!;
        // Creating the folder lets the first save succeed on a machine where the app-data folder
        // does not exist yet.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, JsonSerializer.Serialize(this, s_json));
    }

    /// <summary>
    /// Shared by Load and Save, so reading and writing use the same indented layout and enum string
    /// mappings.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new()
    {
        WriteIndented = true,
        Converters = { new SensorTypeJsonConverter(),
                       new ZoneKindJsonConverter(),
                       new ShapeJsonConverter() }
    };

    #endregion

    // ---------------------------------------------------------------
    #region Normalize (clamp values to valid ranges)

    private static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;

    /// <summary>Replaces missing sections and clamps values to valid ranges.</summary>
    public AppConfig Normalize()
    {
        // An explicit JSON null overwrites the property initializers, so each section must be
        // replaced here before it is dereferenced below.
        Sensors ??= new();
        Screens ??= new();
        Zones ??= new();
        Detection   ??= new();
        Tracker     ??= new();
        Output      ??= new();

        foreach (var s in Sensors)
        {
            // An enum value that is not defined falls back to Left.
            if (!Enum.IsDefined(typeof(Alignment), s.SensorType)) s.SensorType = Alignment.Left;
            if (s.TcpPort is < 1 or > 65535) s.TcpPort = 10940;
            s.MaxTouchDeviationMm = Clamp(s.MaxTouchDeviationMm, 1, 5000);
            // Integer fields are clamped through the double helper and cast back; the bounds are
            // whole numbers, so no rounding occurs.
            s.MinTouchSegments    = (int)Clamp(s.MinTouchSegments, 1, 2000);
            s.MinTouchAge         = (int)Clamp(s.MinTouchAge, 0, 1000);
        }

        foreach (var scr in Screens)
        {
            scr.SensorIndices ??= new List<int>();
            // Runs after the sensor list is final. Example with 3 sensors: [0, 5, -1] becomes [0],
            // and [7] becomes empty and is then refilled as [0, 1, 2].
            scr.SensorIndices.RemoveAll(i => i < 0 || i >= Sensors.Count);
            if (scr.SensorIndices.Count == 0) scr.SensorIndices = Enumerable.Range(0, Sensors.Count).ToList();
            scr.MarginMm = Clamp(scr.MarginMm, 0, 5000);
        }

        foreach (var z in Zones)
        {
            z.Sensors ??= new List<int>();
            z.WidthMm = Clamp(z.WidthMm, 1, 100000);
            z.HeightMm = Clamp(z.HeightMm, 1, 100000);
        }

        Detection.MinRangeMm       = Clamp(Detection.MinRangeMm, 0, 60000);
        Detection.MaxRangeMm       = Clamp(Detection.MaxRangeMm, 0, 60000);
        Detection.MaxGapSteps      = (int)Clamp(Detection.MaxGapSteps, 1, 200);
        Detection.MaxGapMm         = Clamp(Detection.MaxGapMm, 1, 5000);
        Detection.MinClusterPoints = (int)Clamp(Detection.MinClusterPoints, 1, 2000);
        // The lower bound is the already clamped minimum, so the maximum never ends up below it;
        // Min 10 with Max 4 gives Max 10. The order of these two lines matters.
        Detection.MaxClusterPoints = (int)Clamp(Detection.MaxClusterPoints, Detection.MinClusterPoints, 5000);
        Detection.MinWidthMm       = Clamp(Detection.MinWidthMm, 0, 20000);
        // Same ordering rule: MinWidthMm is at most 20000, below the 40000 ceiling, so this range
        // is never inverted.
        Detection.MaxWidthMm       = Clamp(Detection.MaxWidthMm, Detection.MinWidthMm, 40000);

        Tracker.MaxMoveMm      = Clamp(Tracker.MaxMoveMm, 5, 5000);
        Tracker.DeathFrames    = (int)Clamp(Tracker.DeathFrames, 0, 300);
        // Kalman and Smoothing are kept as fractions between 0 and 1.
        Tracker.Kalman         = Clamp(Tracker.Kalman, 0, 1);
        Tracker.Smoothing      = Clamp(Tracker.Smoothing, 0, 1);
        Tracker.MinAgeToOutput = (int)Clamp(Tracker.MinAgeToOutput, 0, 1000);

        // An out-of-range port is replaced by the default rather than the nearest bound, so 70000
        // becomes 3333, not 65535.
        Output.TuioPort   = Output.TuioPort is >= 1 and <= 65535 ? Output.TuioPort : 3333;
        Output.RawOscPort = Output.RawOscPort is >= 1 and <= 65535 ? Output.RawOscPort : 8000;

        MergeWorldMm = Clamp(MergeWorldMm, 0, 3000);
        FusionFps    = (int)Clamp(FusionFps, 10, 240);
        // Returns the same instance so Load can return the normalized result in one expression.
        return this;
    }

    #endregion

    /// <summary>
    /// Reads only the exact string "Ellipse" as Negative; any other string becomes Positive.
    /// Writing Negative produces "Ellipse".
    /// </summary>
    private sealed class ShapeJsonConverter : JsonConverter<Polarity>
    {
        public override Polarity Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
            => r.GetString() == "Ellipse" ? Polarity.Negative : Polarity.Positive;

        public override void Write(Utf8JsonWriter w, Polarity v, JsonSerializerOptions o)
            => w.WriteStringValue(v == Polarity.Negative ? "Ellipse" : StringCodec.Decode("CD4/KT8xBxQOAhY="));
    }

    /// <summary>
    /// Two fixed strings map to Center and Right, and any other string reads as Left, so unknown
    /// sensor types load as Left.
    /// </summary>
    private sealed class SensorTypeJsonConverter : JsonConverter<Alignment>
    {
        public override Alignment Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
        {
            string? s = r.GetString();
            if (s == StringCodec.Decode("Hy80OCwxBRU=")) return Alignment.Center;
            if (s == StringCodec.Decode("CT4uND8z")) return Alignment.Right;
            return Alignment.Left;
        }

        public override void Write(Utf8JsonWriter w, Alignment v, JsonSerializerOptions o)
            => w.WriteStringValue(v switch
            {
                Alignment.Center => StringCodec.Decode("Hy80OCwxBRU="),
                Alignment.Right => StringCodec.Decode("CT4uND8z"),
                _ => StringCodec.Decode("CTIxKDI+FA4Q")
            });
    }

    /// <summary>
    /// One fixed string reads as Inclusion and every other string as Exclusion, so an unrecognized
    /// zone kind loads as Exclusion.
    /// </summary>
    private sealed class ZoneKindJsonConverter : JsonConverter<ZoneMode>
    {
        public override ZoneMode Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
            => r.GetString() == StringCodec.Decode("EzU/MSs7BQ==") ? ZoneMode.Inclusion : ZoneMode.Exclusion;

        public override void Write(Utf8JsonWriter w, ZoneMode v, JsonSerializerOptions o)
            => w.WriteStringValue(v == ZoneMode.Inclusion ? StringCodec.Decode("EzU/MSs7BQ==") : StringCodec.Decode("HyM/MSs7BQ=="));
    }
}
