/*
 * Checks tracking of spawned ships and portals through Tracker.Objects. A destroyed ship is
 * forgotten, and the cache comes back as last seen after re-entry. It also checks shutdown:
 * destroying the plugin's game object flushes the cache file, hides the compass, destroys the
 * plugin's pin sprites and removes every Harmony patch on Minimap.
 */
using System.IO;
using System.Linq;
using CompassWaypointsClock;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests;

public class TrackingTests
{
    /// <summary>J11: spawned ships are tracked by name, a destroyed one is forgotten, and the cache comes back as last seen.</summary>
    [Fact]
    public void ShipsAreTrackedForgottenAndRemembered()
    {
        using var session = new Session();
        session.Enter();
        GameWorld.Spawn("VikingShip", new Vector3(10f, 0f, 10f));
        GameObject raft = GameWorld.Spawn("Raft", new Vector3(-10f, 0f, 10f));
        GameWorld.Spawn("Portal", new Vector3(0f, 0f, 30f));
        string gate = new string('Q', 47);
        // Forty-seven Q's, a space and "gate" exceed 48 characters. After cutting and trimming,
        // the tracked name is the 47 Q's alone.
        GameWorld.Spawn("Portal", new Vector3(0f, 0f, 40f), gate + " gate");
        session.Run(.5f);
        // VikingShip is named Longship, and the unnamed portal keeps "Portal".
        Assert.Equal(new[] { "Longship", "Portal", gate, "Raft" }, session.Plugin.Tracker.Objects.Values.Select(o => o.Record.Name).OrderBy(n => n));
        // Despawning before leaving drops the raft from the cache, so only three records return on
        // entry.
        GameWorld.Despawn(raft);
        GameWorld.Leave();
        session.Run(.1f);
        session.Enter();
        Assert.Equal(new[] { "Longship", "Portal", gate }, session.Plugin.Tracker.Objects.Values.Select(o => o.Record.Name).OrderBy(n => n));
        // After re-entry the records come from the cache, so every one is marked LastSeen.
        Assert.All(session.Plugin.Tracker.Objects.Values, o => Assert.True(o.LastSeen));
    }

    /// <summary>J18: destroying the plugin flushes the cache, removes its UI, releases its sprites and removes its patches.</summary>
    [Fact]
    public void ShutDownFlushesAndUnpatches()
    {
        using var session = new Session();
        session.Enter();
        GameWorld.Spawn("Karve", new Vector3(10f, 0f, 10f));
        session.Run(.5f);
        Sprite ore = session.Map.m_icons.Single(s => (int)s.m_name == 40).m_icon;
        // Destroying the plugin object runs its shutdown at once, before the checks that follow.
        Object.Destroy(session.Plugin.gameObject);
        // Unity's boolean test on a destroyed sprite is false, which shows that the plugin
        // released it.
        Assert.False(ore);
        string cache = File.ReadAllText(Directory.GetFiles(Path.Combine(session.Folder, "CompassWaypointsClock"), "*.objects").Single());
        Assert.Contains("\"Name\":\"Karve\"", cache);
        Assert.False(Session.Shown("Compass"));
        // After shutdown no Minimap method keeps a Harmony patch from any owner.
        Assert.DoesNotContain(AccessTools.GetDeclaredMethods(typeof(Minimap)), method => Harmony.GetPatchInfo(method)?.Owners.Count > 0);
    }
}
