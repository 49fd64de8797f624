using System;
using HarmonyLib;

namespace UltimateAscent.Compat;

// True Final Ascent's loading of Builder maps, found by name through reflection like the rest of
// Tfa; when it is missing, Builder maps are not offered.
internal static class TfaMaps
{
    private static bool? ready;

    private static Action<AirportCheckInKiosk, string, int, byte[]> load;

    /// <summary>Whether True Final Ascent is installed and can load a Builder map.</summary>
    internal static bool Ready
    {
        get
        {
            // Looked up on first read, false included.
            return ready ?? (ready = Tfa.Present && Bind()).Value;
        }
    }

    private static bool Bind()
    {
        var maps = AccessTools.TypeByName("TrueFinalAscent.FinalAscentBuilderMaps");
        var method = maps == null ? null : AccessTools.Method(maps, "Load",
            new[] { typeof(AirportCheckInKiosk), typeof(string), typeof(int), typeof(byte[]) });
        // A signature that does not match gives null, as a missing method does.
        load = method == null ? null
            : Delegate.CreateDelegate(typeof(Action<AirportCheckInKiosk, string, int, byte[]>), method, false)
                as Action<AirportCheckInKiosk, string, int, byte[]>;
        if (load == null)
        {
            Plugin.Log.LogWarning("True Final Ascent was found, but not its Builder map loading; Builder maps are off.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Loads the Builder map at path as True Final Ascent's final ascent, on this ascent and with
    /// these run settings, in place of the game's own load.
    /// </summary>
    internal static void Start(AirportCheckInKiosk kiosk, string path, int ascent, byte[] serializedRunSettings)
    {
        // Reached only while Ready: the picker offers Builder maps only then.
        try
        {
            load(kiosk, path, ascent, serializedRunSettings);
        }
        catch (Exception ex)
        {
            // One line, and Builder maps are no longer offered.
            ready = false;
            Plugin.Log.LogWarning("True Final Ascent could not load the Builder map: " + ex.GetBaseException().Message);
        }
    }
}
