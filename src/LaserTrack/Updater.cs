/*
 * Gives the assembly version as major.minor.build, or 0.0.0 when none is set, and a fixed release
 * address.
 */
namespace LaserTrack;

/// <summary>버전과 배포 주소. 네트워크는 호출하지 않는다.</summary>
public static class Updater
{
    public static string CurrentVersion
    {
        get
        {
            Version v = typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0, 0);
            // Version.Build is -1 when the version has only two parts, so it is clamped to 0.
            return $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
        }
    }

    public static string DownloadUrl => "https://raw.githubusercontent.com/lasertrack/lasertrack/main/release/latest.json";

    public static bool HasDownloadUrl => !string.IsNullOrEmpty(DownloadUrl);
}
