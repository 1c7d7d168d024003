/*
 * Reads the machine's battery level and whether it runs on mains power, for the battery advice and
 * the pre-flight checklist. On Windows it asks GetSystemPowerStatus; elsewhere it reads the power
 * supplies the kernel lists under /sys/class/power_supply. A machine without a battery, or one
 * that gives no reading, reports no level.
 */
using System.Runtime.InteropServices;

namespace RadioEncoder.Core;

/// <summary>Battery level and charging state of this machine.</summary>
public static class PowerStatus
{
    /// <summary>The kernel's power supply folder; tests point it at a folder of their own.</summary>
    internal static string SysPower = "/sys/class/power_supply";

    /// <summary>The battery charge in percent, or null when there is no battery or no reading.</summary>
    public static int? Get()
    {
        if (OperatingSystem.IsWindows())
        {
            // 128 in BatteryFlag means no system battery; 255 in BatteryLifePercent means unknown.
            if (!GetSystemPowerStatus(out SystemPowerStatus s) || s.BatteryFlag == 128 || s.BatteryLifePercent == 255)
                return null;
            return s.BatteryLifePercent;
        }
        foreach (string dir in Supplies("Battery"))
            if (int.TryParse(ReadValue(dir, "capacity"), out int percent)) return percent;
        return null;
    }

    /// <summary>True while the machine runs on mains power.</summary>
    public static bool IsCharging()
    {
        if (OperatingSystem.IsWindows())
            return GetSystemPowerStatus(out SystemPowerStatus s) && s.ACLineStatus == 1;
        return Supplies("Mains").Any(dir => ReadValue(dir, "online") == "1");
    }

    /// <summary>The power supply folders of the given kernel type ("Battery", "Mains").</summary>
    private static IEnumerable<string> Supplies(string type)
    {
        if (!Directory.Exists(SysPower)) return [];
        return Directory.EnumerateDirectories(SysPower).Where(dir => ReadValue(dir, "type") == type);
    }

    private static string? ReadValue(string dir, string name)
    {
        try { return File.ReadAllText(Path.Combine(dir, name)).Trim(); }
        catch { return null; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);
}
