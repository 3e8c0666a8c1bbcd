/*
 * A BepInEx plugin that binds settings, builds the tracker, object map and HUD, and applies the
 * Harmony patches. Each frame, Session compares the current world and character ids and loads that
 * pair's route file into a new RouteEngine when they change. Ten times a second, Update passes the
 * player position to Arrive and saves and announces any waypoint reached. Commit writes the file
 * only when Engine.Revision has moved past the last saved revision. storageFault stops navigation
 * and saving, displayFault hides the HUD, and both clear at the next session change.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CompassWaypointsClock;

[BepInPlugin(Id, "Compass Waypoints and Clock", "0.1.8")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony id, so UnpatchSelf removes exactly these patches.
    /// </summary>
    public const string Id = "au.quarazo.compasswaypointsclock";
    internal static Plugin Instance;
    internal ConfigEntry<bool> ShowCompass, ShowClock, TwelveHour, CameraHeading, AutoRemoveVisited, Diagnostics, EnableWaypoints, VagueTime, ArrivalChime;
    internal ConfigEntry<float> ArrivalVolume;
    private readonly ArrivalSound arrivalSound = new ArrivalSound();
    internal ConfigEntry<string> CompassColour, ClockColour;
    internal ConfigEntry<float> Radius, HeightTolerance;
    internal ConfigEntry<float> HudScale, TopOffset, ClockOffset;
    internal RouteEngine Engine;
    internal Display View;
    internal MarkerSettings Markers;
    internal ObjectTracker Tracker;
    internal ObjectMapView ObjectMap;
    private Harmony harmony;
    private long world, character;
    private string path;
    private bool storageFault;
    private float nextArrival;
    private Vector3 lastPosition;
    private bool havePosition;
    private int savedRevision;
    private bool displayFault;
    /// <summary>
    /// Update, Commit and Change all require this, so a storage fault blocks every route edit and
    /// save.
    /// </summary>
    internal bool Active { get { return Engine != null && !storageFault; } }
    /// <summary>
    /// Unscaled time keeps arrival timing independent of Time.timeScale.
    /// </summary>
    internal double Now { get { return Time.unscaledTime; } }

    private void Awake()
    {
        Instance = this;
        // Automatic saving stays off while settings are bound and obsolete ones are removed, so
        // the file is written once by Config.Save below instead of once per entry.
        Config.SaveOnConfigSet = false;
        ShowCompass = Config.Bind("Display", "ShowCompass", true, "Display the compass independently of the clock.");
        ShowClock = Config.Bind("Display", "ShowClock", true, "Display the clock independently of the compass. Clock-only mode is supported.");
        TwelveHour = Config.Bind("Display", "TwelveHourClock", false, "Use 12-hour time with am/pm.");
        VagueTime = Config.Bind("Display", "VagueClock", false, "Show descriptions such as Early morning, Midday or Late night instead of exact time. Overrides TwelveHourClock when enabled.");
        CompassColour = Config.Bind("Display", "CompassColor", "#EBD9AD", "Compass text/marker colour: hex RGB or RGBA (#RGB, #RGBA, #RRGGBB, #RRGGBBAA), or a common name such as white, cyan, gold, amber or ivory. # is optional.");
        ClockColour = Config.Bind("Display", "ClockColor", "#EBD9AD", "Independent clock colour; accepts the same hex formats and colour names as CompassColor.");
        CameraHeading = Config.Bind("Display", "CameraHeading", true, "Use camera direction; false uses character direction.");
        var mapPins = Config.Bind("Display", "ShowMapPins", true, "Show up to sixteen nearby saved map pins on the compass. Checked pins are omitted.");
        HudScale = Config.Bind("Display", "Scale", 1f, new ConfigDescription("HUD scale.", new AcceptableValueRange<float>(0.5f, 2f)));
        TopOffset = Config.Bind("Display", "TopOffset", 24f, new ConfigDescription("Distance below the top edge, in reference pixels.", new AcceptableValueRange<float>(0f, 400f)));
        ClockOffset = Config.Bind("Display", "ClockOffset", 50f, new ConfigDescription("Clock distance below the compass in reference pixels. Smaller values move the clock up. Clock-only mode remains at the HUD origin.", new AcceptableValueRange<float>(35f, 200f)));
        AutoRemoveVisited = Config.Bind("Waypoints", "AutoRemoveVisited", true, "Remove reached waypoints and renumber the remainder. False keeps reached markers on the map and guides you to the next unvisited waypoint.");
        EnableWaypoints = Config.Bind("Waypoints", "Enabled", true, "Enable route controls and route map markers. Disable for a plain compass/clock. Automatic arrival also pauses while the compass is hidden.");
        ArrivalChime = Config.Bind("Waypoints", "ArrivalChime", true, "Play a short chime when reaching the next waypoint.");
        ArrivalVolume = Config.Bind("Waypoints", "ArrivalVolume", 0.5f, new ConfigDescription("Arrival chime volume.", new AcceptableValueRange<float>(0f, 1f)));
        Radius = Config.Bind("Waypoints", "ArrivalRadius", 10f, new ConfigDescription("Horizontal arrival distance in metres.", new AcceptableValueRange<float>(1f, 100f)));
        HeightTolerance = Config.Bind("Waypoints", "HeightTolerance", 15f, new ConfigDescription("Vertical tolerance for terrain/feet placements. Map placements use horizontal distance.", new AcceptableValueRange<float>(0f, 100f)));
        Diagnostics = Config.Bind("Diagnostics", "DetailedLogging", true, "Extra diagnostic logging for this test release. User-facing messages always log.");
        // The ShowMapPins value is handed to MarkerSettings before its entry is removed from the
        // config.
        Markers = new MarkerSettings(Config, CompassColour.Value, mapPins.Value);
        Config.Remove(mapPins.Definition);
        MarkerSettings.RemoveObsoleteSettings(Config);
        ExtraMapPins.Configure(Config);
        Config.Save();
        // From here on, each setting change is written immediately.
        Config.SaveOnConfigSet = true;
        Tracker = new ObjectTracker(this);
        ObjectMap = new ObjectMapView(this);
        View = new Display(this);
        Config.SettingChanged += (sender, args) => SettingsChanged();
        harmony = new Harmony(Id);
        // PatchAll applies every HarmonyPatch class in this assembly, including the object
        // tracking hooks.
        harmony.PatchAll();
        Logger.LogInfo("Compass Waypoints and Clock 0.1.8 ready; diagnostics=" + Diagnostics.Value);
        if (Chainloader.PluginInfos.ContainsKey("neobotics.valheim_mod.hudcompass") || Chainloader.PluginInfos.ContainsKey("aedenthorn.ClockMod"))
            Logger.LogWarning("HUDCompass or Clock Mod is also loaded. Disable duplicate HUD elements or remove the replaced mod for testing.");
        CarturCompatibility.Initialize();
    }

    internal void SettingsChanged() { if (View != null) View.Invalidate(); SavedPinStyle.RequestRefresh(Minimap.instance); ExtraMapPins.Refresh(Minimap.instance); }

    private void Update()
    {
        try
        {
            // Session runs first so that Engine always belongs to the current world and character
            // before it is used.
            Session(); Tracker.Tick();
            if (Engine == null || !Player.m_localPlayer || displayFault) { View.Hide(); return; }
            if (Active && Time.unscaledTime >= nextArrival)
            {
                nextArrival = Time.unscaledTime + 0.1f;
                Player p = Player.m_localPlayer; Vector3 pos = p.transform.position;
                bool eligible = EnableWaypoints.Value && ShowCompass.Value && !p.IsDead() && !p.IsTeleporting() && !p.InCutscene() && (!Minimap.instance || Minimap.instance.m_mode != Minimap.MapMode.Large);
                // The first sample, or a jump of more than 100 m since the last one, is treated as
                // ineligible, which makes Arrive reset its dwell and arming. Squared lengths avoid
                // a square root.
                if (!havePosition || (pos - lastPosition).sqrMagnitude > 100f * 100f) eligible = false;
                havePosition = true; lastPosition = pos;
                Waypoint reached = Engine.Arrive(pos.x, pos.y, pos.z, Radius.Value, HeightTolerance.Value, Now, eligible, AutoRemoveVisited.Value);
                if (reached != null)
                {
                    // Persists the removal or visited flag before the notice and chime.
                    Commit(); Notice(reached.Name + " reached");
                    if (ArrivalChime.Value)
                    {
                        try { arrivalSound.Play(gameObject, ArrivalVolume.Value); }
                        catch (Exception e) { Logger.LogWarning("Arrival chime unavailable: " + e.Message); }
                    }
                }
            }
            View.Tick();
        }
        catch (Exception e)
        {
            Logger.LogError("Update failed; HUD and navigation suspended until next session: " + e);
            // Both flags stay set until Session sees a different world or character and clears
            // them.
            storageFault = true; displayFault = true; View.Hide();
        }
    }

    private void Session()
    {
        Player p = Player.m_localPlayer;
        // Each id is 0 when there is no local player, and the world id is also 0 without a network
        // instance.
        long w = p && ZNet.instance ? ZNet.instance.GetWorldUID() : 0, c = p ? p.GetPlayerID() : 0;
        // Runs every frame and returns early unless the player pair has changed.
        if (w == world && c == character) return;
        View.Reset();
        ObjectMap.Reset();
        Tracker.Begin(w, c);
        Engine = null; havePosition = false; storageFault = false; displayFault = false; world = w; character = c;
        // With no valid pair, Engine stays null and Update hides the HUD.
        if (w == 0 || c == 0) return;
        // Each id is written as 16 hex digits, for example 255 becomes 00000000000000FF.
        path = Path.Combine(Paths.ConfigPath, "CompassWaypointsClock", w.ToString("X16") + "-" + c.ToString("X16") + ".cwc");
        try
        {
            string recovery;
            RouteDocument loaded = RouteStore.Load(path, w, c, out recovery);
            // Routes always start unpaused at session load, whatever was stored.
            loaded.Paused = false;
            // Matching savedRevision means nothing is written until the first edit.
            Engine = new RouteEngine(loaded); savedRevision = Engine.Revision; Engine.ResetArrival(Now);
            if (recovery != null) Notice(recovery);
            if (Diagnostics.Value) Logger.LogInfo("Session loaded: " + Engine.Document.Points.Count + " waypoints, " + Engine.Document.Plans.Count + " saved routes.");
        }
        catch (Exception e)
        {
            // An empty engine lets the compass and clock run, while storageFault keeps Commit from
            // overwriting the file that failed to load.
            Engine = new RouteEngine(new RouteDocument { World = w, Character = c });
            storageFault = true; Logger.LogError(e);
            Notice("Route storage could not be loaded. Navigation disabled to protect saved routes; compass and clock remain available.");
        }
    }

    internal void Commit()
    {
        if (!Active || savedRevision == Engine.Revision) return;
        // savedRevision advances only after a successful write. A failure sets storageFault, which
        // blocks all later saves and edits.
        try { RouteStore.Save(path, Engine.Document); savedRevision = Engine.Revision; View.Invalidate(); if (Diagnostics.Value) Logger.LogInfo("Route saved: revision " + savedRevision); }
        catch (Exception e) { storageFault = true; Logger.LogError(e); Notice("Route save failed. Navigation suspended; previous file preserved. Check the log before restarting."); }
    }
    internal void Change(Func<bool> action, string message)
    {
        if (!Active) return;
        // The success notice is skipped when Commit failed, because Commit already announced the
        // failure.
        try { if (action()) { Commit(); if (!storageFault) Notice(message); } else Notice("No change: check the selection, name or route limit."); }
        catch (Exception e) { Logger.LogError(e); Notice("Could not change route. See the log for details."); }
    }
    internal void Add(Vector3 pos, bool checkHeight, string name) { Change(() => Engine.Add(new Waypoint { X = pos.x, Y = pos.y, Z = pos.z, CheckHeight = checkHeight, Name = NavigationMath.Clean(name) }, Now), "Waypoint added: " + name); }
    internal void Notice(string text)
    {
        Logger.LogInfo(text);
        if (View != null) View.SetStatus(text);
        // Also shown in the game's top-left message area when a player exists.
        if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, text, 0, null);
    }

    private void OnDestroy()
    {
        arrivalSound.Dispose();
        if (Tracker != null) Tracker.End();
        if (ObjectMap != null) ObjectMap.Reset();
        if (View != null) View.Reset();
        MarkerSprites.Release();
        ExtraMapPins.Release();
        // Harmony patches are removed before Instance is cleared. Instance is cleared only if it
        // still points to this object.
        if (harmony != null) harmony.UnpatchSelf();
        if (Instance == this) Instance = null;
    }

    private void LateUpdate()
    {
        if (ObjectMap == null) return;
        try
        {
            // The object map draws only with a live session and no display fault.
            if (Engine != null && !displayFault)
                ObjectMap.Draw();
            else
                ObjectMap.Hide();
        }
        catch (Exception e)
        {
            ObjectMap.Hide();
            Logger.LogError("Object map rendering suspended: " + e);
            // This also stops Update's HUD, which hides the view while displayFault is set.
            displayFault = true;
        }
    }
}
