namespace Configuration;

/// <summary>SCIP2 scanner models with their published scan geometry.</summary>
public static class SensorPresets
{
    public sealed class Preset
    {
        private readonly string _name;
        private readonly ScanSettings _settings;

        public Preset(string name, ScanSettings settings)
        {
            _name = name;
            _settings = settings;
        }

        public string GetName() => _name;

        public ScanSettings GetScanSettings() => _settings;
    }

    public static IReadOnlyList<Preset> All { get; } = new[]
    {
        new Preset("UST-10LX " + StringCodec.Decode("Hy80OCwxBRU="), new ScanSettings
            { FirstStep = 0, LastStep = 1080, FrontStep = 540, StepsPerRevolution = 1440, MinRange = 60, MaxRange = 10000, PollIntervalMs = 25 }),
        new Preset("UTM-30LX-EW " + StringCodec.Decode("Hy80OCwxBRU="), new ScanSettings
            { FirstStep = 0, LastStep = 1080, FrontStep = 540, StepsPerRevolution = 1440, MinRange = 100, MaxRange = 30000, PollIntervalMs = 25 }),
        new Preset("URG-04LX-UG01 " + StringCodec.Decode("Dwge"), new ScanSettings
            { FirstStep = 44, LastStep = 725, FrontStep = 384, StepsPerRevolution = 1024, MinRange = 20, MaxRange = 5600, PollIntervalMs = 100 }),
    };

    /// <summary>The preset of that name, else the first.</summary>
    public static Preset ForModel(string name) => All.FirstOrDefault(p => p.GetName() == name) ?? All[0];
}
