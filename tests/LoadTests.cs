/*
 * Starts the plugin over a config text that mixes obsolete keys, an out-of-range value and a key
 * in an unexpected section. It then checks four things: the bound settings, the rewritten config
 * file on disk, the printed output and Harmony's patch table.
 */
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using CompassWaypointsClock;
using Xunit;

namespace Tests;

public class LoadTests
{
    /// <summary>J1: Awake binds, moves ShowMapPins, removes the obsolete keys, saves, patches, logs and warns.</summary>
    [Fact]
    public void AwakeMigratesTheConfigAndReportsReady()
    {
        // An entry under this ID in the loaded-plugin table is what the final output check relies
        // on for the other-mod warning.
        Chainloader.PluginInfos["aedenthorn.ClockMod"] = new BepInEx.PluginInfo();
        // Expected results for this text: ShowMapPins = false moves to the SavedPins compass
        // setting, and Scale = 9 comes back as 2. RouteManager is dropped. CompassRange appears
        // only once in the saved file, and ArrivalRadius = 25 is kept as written.
        const string cfg = "[Display]\nShowMapPins = false\nScale = 9\n[Controls]\nRouteManager = F8\n[Markers - Ships]\nCompassRange = 50\n[Waypoints]\nArrivalRadius = 25\n";
        using var session = new Session(cfg);
        string file = File.ReadAllText(Path.Combine(session.Folder, Plugin.Id + ".cfg"));
        Assert.False(session.Plugin.Markers[MarkerKind.SavedPins].Compass.Value);
        Assert.Equal(2f, session.Plugin.HudScale.Value);
        Assert.DoesNotContain("ShowMapPins", file);
        Assert.DoesNotContain("RouteManager", file);
        Assert.Single(Regex.Matches(file, "CompassRange = "));
        Assert.Contains("ArrivalRadius = 25", file);
        Assert.Contains("ready; diagnostics=True", session.Output);
        Assert.Contains("HUDCompass or Clock Mod is also loaded", session.Output);
        // A non-null patch record for Minimap.UpdatePins shows that Awake applied its Harmony
        // patches.
        Assert.NotNull(HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(typeof(Minimap), "UpdatePins")));
    }
}
