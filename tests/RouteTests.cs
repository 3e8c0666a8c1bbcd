/*
 * Runs route behaviour end to end through Session and the map handlers. The tests cover arrival
 * timing and removal, persistence of the route across leaving and re-entering a world, and failure
 * when both route files are damaged. Two tests work without the harness: one drives RouteEngine
 * directly for edits, undo and plans, and one drives NavigationApi, the entry point for other
 * mods, which shares the plugin's live route.
 */
using System.IO;
using System.Linq;
using CompassWaypointsClock;
using UnityEngine;
using Xunit;

namespace Tests;

public class RouteTests
{
    /// <summary>J7: staying inside the radius past the arming delay reaches the target, with a chime; by default it is removed and the rest renumbered, and kept as visited once the map's toggle turns removal off.</summary>
    [Fact]
    public void ArrivalMarksVisitedAndMovesOn()
    {
        using var session = new Session();
        session.Enter();
        // Three waypoints lie along Z = 60 at X 40, 200 and 400, and the first one is active.
        session.Click(map => map.OnMapDblClick(), 40f, 60f, KeyCode.LeftControl);
        session.Click(map => map.OnMapDblClick(), 200f, 60f, KeyCode.LeftControl);
        session.Click(map => map.OnMapDblClick(), 400f, 60f, KeyCode.LeftControl);
        session.Map.m_mode = Minimap.MapMode.Small;
        // The player stands 2 units horizontally from the first waypoint; the Y of 5 does not
        // block arrival here.
        Player.m_localPlayer.transform.position = new Vector3(42f, 5f, 60f);
        session.Run(1.5f);
        // After 1.5 s inside the radius the arming delay has not passed, so nothing is reached
        // yet.
        Assert.DoesNotContain("reached", session.Output);
        session.Run(2f);
        Assert.Contains("[message] Waypoint 1 reached", session.Output);
        // The arrival chime is logged with its sample count, sample rate and volume.
        Assert.Contains("[sound] Waypoint arrival: 10584 samples at 44100 Hz, volume 0.5", session.Output);
        // With removal on by default, the reached point is removed and X values 200 and 400
        // remain. Labels follow position, so the new active point is called Waypoint 1.
        Assert.Equal(new[] { 200, 400 }, session.Plugin.Engine.Document.Points.Select(p => Mathf.RoundToInt(p.X)));
        Assert.Equal("Waypoint 1", session.Plugin.Engine.Label(session.Plugin.Engine.ActiveIndex));
        session.Map.m_mode = Minimap.MapMode.Large;
        session.Run(.1f);
        // The toggle exists only on the large map, hence the switch and the short run before it is
        // found.
        Session.Find<UnityEngine.UI.Toggle>("Remove visited waypoints").isOn = false;
        Assert.Contains("[message] Visited waypoints will stay on the map", session.Output);
        session.Map.m_mode = Minimap.MapMode.Small;
        // Near the point now first, at X 200, arrival again prints "Waypoint 1 reached". The point
        // stays with Visited set, and the active index moves to 1.
        Player.m_localPlayer.transform.position = new Vector3(202f, 5f, 60f);
        session.Run(3.5f);
        Assert.Equal(2, session.Output.Split("[message] Waypoint 1 reached").Length - 1);
        Assert.True(session.Plugin.Engine.Document.Points[0].Visited);
        Assert.Equal(1, session.Plugin.Engine.ActiveIndex);
    }

    /// <summary>J8: the route comes back in a new session; with both files damaged navigation stops, the compass goes on and the files stay.</summary>
    [Fact]
    public void RouteFileFollowsTheSession()
    {
        using var session = new Session();
        session.Enter();
        session.Click(map => map.OnMapDblClick(), 40f, 60f, KeyCode.LeftControl);
        // Leaving and running a frame ends the session; the following Enter loads the route file
        // saved by the add.
        GameWorld.Leave();
        session.Run(.1f);
        session.Enter();
        Assert.Contains("Session loaded: 1 waypoints, 0 saved routes.", session.Output);
        Assert.Equal("Waypoint 1", session.Plugin.Engine.Document.Points.Single().Name);
        GameWorld.Leave();
        session.Run(.1f);
        string folder = Path.Combine(session.Folder, "CompassWaypointsClock"), path = Directory.GetFiles(folder, "*.cwc").Single();
        // Seventy zero bytes in both the primary and the backup mean neither decodes, so no
        // recovery is possible.
        File.WriteAllBytes(path, new byte[70]);
        File.WriteAllBytes(path + ".bak", new byte[70]);
        session.Enter();
        session.Run(.2f);
        Assert.Contains("[message] Route storage could not be loaded. Navigation disabled", session.Output);
        Assert.False(session.Plugin.Active);
        // Navigation is off, but the heading part of the compass keeps showing.
        Assert.True(Session.Shown("Heading"));
        // When both files fail, neither is renamed or rewritten: only the .cwc and its .bak
        // remain, and the primary keeps its bytes.
        Assert.Equal(2, Directory.GetFiles(folder, "*.cwc*").Length);
        Assert.Equal(new byte[70], File.ReadAllBytes(path));
    }

    /// <summary>J9: the route engine's edits, undo and plans.</summary>
    [Fact]
    public void EngineEditsUndoAndPlans()
    {
        var engine = new RouteEngine(new RouteDocument { World = 1, Character = 2 });
        Assert.True(engine.Add(new Waypoint { Name = "A", X = 0, Z = 0 }, 0));
        Assert.True(engine.Add(new Waypoint { Name = "B", X = 50, Z = 0 }, 0));
        // Moving index 1 to 0 puts B first, so the rename below applies to B.
        Assert.True(engine.Move(1, 0, 0));
        // The name is trimmed and its angle brackets dropped, giving "bBay/b".
        Assert.True(engine.Rename(0, " <b>Bay</b> ", 0));
        Assert.Equal(new[] { "bBay/b", "A" }, engine.Document.Points.Select(p => p.Name));
        // The query (48, 1) with radius 5 finds index 0, the renamed point at X 50, about 2.2
        // units away.
        Assert.Equal(0, engine.FindNearest(48, 1, 5));
        Assert.Equal("Waypoint 1", engine.Label(0));
        Assert.True(engine.SavePlan("Loop", 0));
        Assert.True(engine.Clear(0));
        // Loading a plan restores its points and leaves the route paused.
        Assert.True(engine.LoadPlan(0, 0));
        Assert.True(engine.Document.Paused);
        Assert.Equal(2, engine.Document.Points.Count);
        Assert.True(engine.DeletePlan(0, 0));
        Assert.True(engine.Remove(1, 0));
        // Undo restores the point just removed, so the count is back to 2.
        Assert.True(engine.Undo(0));
        Assert.Equal(2, engine.Document.Points.Count);
        // Clone is deep: changing a name in the copy leaves the engine's document unchanged.
        RouteDocument copy = RouteEngine.Clone(engine.Document);
        copy.Points[0].Name = "changed";
        Assert.Equal("bBay/b", engine.Document.Points[0].Name);
        // Forty-seven n's and a space make 48 characters after the cut, and trimming the trailing
        // space leaves 47.
        Assert.True(engine.Rename(1, new string('n', 47) + " tail", 0));
        // The control character is stripped and the name trimmed; the cleaned plan name survives
        // encoding and decoding.
        Assert.True(engine.SavePlan("\u0001 Harbour", 0));
        Assert.Equal(new string('n', 47), engine.Document.Points[1].Name);
        Assert.Equal("Harbour", RouteStore.Decode(RouteStore.Encode(engine.Document), 1, 2).Plans.Single().Name);
    }

    /// <summary>J10: other mods append through NavigationApi; an empty label is refused; readiness follows the setting.</summary>
    [Fact]
    public void NavigationApiAppends()
    {
        using var session = new Session();
        session.Enter();
        // The label is cleaned to "Camp" before it is added, and the waypoint is saved at once, as
        // the file check below shows.
        Assert.True(NavigationApi.TryAppend(" Camp\n", new Vector3(1f, 2f, 3f), true));
        Assert.Contains("[message] Waypoint added: Camp", session.Output);
        // " <> " cleans to an empty label, which is refused.
        Assert.False(NavigationApi.TryAppend(" <> ", Vector3.zero, false));
        Waypoint[] route = NavigationApi.GetRoute();
        // GetRoute returns copies, so editing the returned array does not touch the live route.
        route[0].Name = "changed";
        Assert.Equal("Camp", NavigationApi.GetRoute().Single().Name);
        Assert.True(File.Exists(Directory.GetFiles(Path.Combine(session.Folder, "CompassWaypointsClock"), "*.cwc").Single()));
        session.Plugin.EnableWaypoints.Value = false;
        // IsReady reads the EnableWaypoints setting each time it is asked.
        Assert.False(NavigationApi.IsReady);
    }
}
