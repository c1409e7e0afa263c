using System.Reflection;

namespace LaserTrack.Processing;

/// <summary>The gate that the engine asks before it writes the outputs.</summary>
public interface IDetectionMonitor
{
    /// <summary>Each tick: whether any sensor runs, and the tick's length [s].</summary>
    void SetLiveState(bool live, double seconds);

    bool Valid();
}

/// <summary>
/// The licence: this build issues no keys and holds none, so it always answers unlicensed
/// and the demo's live time applies.
/// </summary>
public sealed class LicenseManager
{
    /// <summary>The demo's live time [s].</summary>
    public static double GetTimeoutSeconds() => 600;

    public bool HasLicense() => false;
}

/// <summary>The demo gate: counts live seconds only; on once they reach the demo's time while no licence is held.</summary>
public sealed class Debouncer : IDetectionMonitor
{
    private readonly LicenseManager _license;
    private double _liveSeconds;

    public Debouncer(LicenseManager license)
    {
        _license = license;
    }

    public void Update(bool live, double seconds)
    {
        if (live && seconds > 0) _liveSeconds += seconds;
    }

    public void SetLiveState(bool live, double seconds) => Update(live, seconds);

    public bool IsOn() => !_license.HasLicense() && _liveSeconds >= LicenseManager.GetTimeoutSeconds();

    public bool IsOff() => !IsOn();

    public bool Valid() => IsOff();
}

/// <summary>Marks a method that must call <see cref="IDetectionMonitor.Valid"/>.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class IntegrityCheckAttribute : Attribute { }

public static class IntegrityChecker
{
    private static readonly Lazy<bool> s_verified = new Lazy<bool>(Check);

    /// <summary>True while every method of this library marked [IntegrityCheck] still calls IDetectionMonitor.Valid.</summary>
    public static bool Verify() => s_verified.Value;

    private static bool Check()
    {
        const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
        MethodInfo valid = typeof(IDetectionMonitor).GetMethod(nameof(IDetectionMonitor.Valid))!;
        Assembly assembly = typeof(IntegrityChecker).Assembly;
        foreach (Type type in assembly.GetTypes())
        {
            foreach (MethodInfo method in type.GetMethods(all))
            {
                if (method.GetCustomAttribute<IntegrityCheckAttribute>() != null && !Calls(method, valid))
                    return false;
            }
        }
        return true;
    }

    /// <summary>Whether the method's IL holds a call or callvirt to the target.</summary>
    private static bool Calls(MethodInfo method, MethodInfo target)
    {
        byte[]? il = method.GetMethodBody()?.GetILAsByteArray();
        if (il == null) return false;
        for (int i = 0; i + 4 < il.Length; i++)
        {
            if (il[i] != 0x28 && il[i] != 0x6F) continue;   // call, callvirt
            try
            {
                MethodBase? called = method.Module.ResolveMethod(BitConverter.ToInt32(il, i + 1));
                if (called == target) return true;
            }
            catch { }
        }
        return false;
    }
}
