/*
 * States the small rules the larger tests depend on. These cover bearing and turn arithmetic,
 * label cleaning and coordinate bounds, clock text, engine limits, arrival timing, route decoding,
 * tracked-record validation, colour parsing, pin categories and icon scale, and projection onto
 * the map window. Most checks call static helpers directly, without a game session. The two engine
 * tests build a standalone RouteEngine.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Configuration;
using CompassWaypointsClock;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void BearingAndDelta()
    {
        // Bearing(x, z) is measured clockwise from +Z: north 0, east 90, south 180, west 270.
        Assert.Equal(new[] { 0f, 90f, 180f, 270f }, new[] { NavigationMath.Bearing(0, 1), NavigationMath.Bearing(1, 0), NavigationMath.Bearing(0, -1), NavigationMath.Bearing(-1, 0) });
        // Delta returns the first angle minus the second, wrapped into [-180, 180). For example,
        // 10 - 350 = -340 becomes 20, 350 - 10 = 340 becomes -20, and exactly 180 becomes -180.
        Assert.Equal(20f, NavigationMath.Delta(10, 350));
        Assert.Equal(-20f, NavigationMath.Delta(350, 10));
        Assert.Equal(-180f, NavigationMath.Delta(180, 0));
    }

    [Fact]
    public void CleanAndValid()
    {
        // Clean trims, drops angle brackets and control characters, and removes characters outside
        // the basic plane, such as the emoji here. It cuts the result to 48 characters and turns
        // null into an empty string.
        Assert.Equal("abc", NavigationMath.Clean(" a<b>c\u0001 "));
        Assert.Equal("xy", NavigationMath.Clean("x\U0001F600y"));
        Assert.Equal(48, NavigationMath.Clean(new string('n', 60)).Length);
        Assert.Equal("", NavigationMath.Clean(null));
        // Coordinates are valid up to a magnitude of 50000 inclusive. 50001, NaN, an angle bracket
        // in the name and a 32-character Id are all refused.
        Assert.True(NavigationMath.Valid(new Waypoint { X = 50000 }));
        Assert.False(NavigationMath.Valid(new Waypoint { Name = "a<" }));
        Assert.False(NavigationMath.Valid(new Waypoint { X = 50001 }));
        Assert.False(NavigationMath.Valid(new Waypoint { Z = float.NaN }));
        Assert.False(NavigationMath.Valid(new Waypoint { Id = new string('z', 32) }));
    }

    [Fact]
    public void ClockEdges()
    {
        Assert.Equal("00:00", NavigationMath.Clock(0f, false));
        // The argument is a day fraction. 0.999 is 23.976 h, and the minutes are cut rather than
        // rounded, giving 23:58. -0.25 wraps to 18:00, 1 wraps to midnight, and NaN prints as
        // dashes.
        Assert.Equal("23:58", NavigationMath.Clock(.999f, false));
        Assert.Equal("18:00", NavigationMath.Clock(-.25f, false));
        Assert.Equal("12:00 am", NavigationMath.Clock(1f, true));
        Assert.Equal("1:00 pm", NavigationMath.Clock(13f / 24f, true));
        Assert.Equal("--:--", NavigationMath.Clock(float.NaN, true));
        // Hours 23.5 and 0.5 both fall in Midnight, 1.5 in Late night, 12 in Midday and 22.5 in
        // Night; NaN gives "--".
        Assert.Equal(new[] { "Midnight", "Midnight", "Late night", "Midday", "Night", "--" },
            new[] { 23.5f, .5f, 1.5f, 12f, 22.5f, float.NaN }.Select(h => NavigationMath.VagueClock(h / 24f)));
    }

    private static RouteEngine Engine() => new RouteEngine(new RouteDocument { World = 1, Character = 2 });

    [Fact]
    public void EngineLimits()
    {
        RouteEngine engine = Engine();
        for (int i = 0; i < RouteEngine.MaxPoints; i++) Assert.True(engine.Add(new Waypoint { X = i }, 0));
        // Once MaxPoints waypoints exist, another add is refused.
        Assert.False(engine.Add(new Waypoint(), 0));
        Assert.True(engine.SavePlan("Loop", 0));
        // Plan names are compared without regard to case, so "LOOP" counts as a duplicate of
        // "Loop".
        Assert.False(engine.SavePlan("LOOP", 0));
        for (int i = 1; i < RouteEngine.MaxPlans; i++) Assert.True(engine.SavePlan("Plan " + i, 0));
        Assert.False(engine.SavePlan("One more", 0));
        // The undo history holds 20 steps. Undoing the plan saves first and then point adds leaves
        // 124 points and no plans.
        for (int i = 0; i < 20; i++) Assert.True(engine.Undo(0));
        Assert.False(engine.Undo(0));
        Assert.Equal((124, 0), (engine.Document.Points.Count, engine.Document.Plans.Count));
    }

    /// <summary>Times and horizontal offsets of successive checks; the time of the check that arrives, or null.</summary>
    private static double? Arrive(RouteEngine engine, float y, params (double Time, float Offset)[] checks)
    {
        // ResetArrival clears dwell and arming state, so every sequence starts from its first
        // check.
        engine.ResetArrival(0);
        foreach (var check in checks)
            if (engine.Arrive(check.Offset, y, 0, 10, 15, check.Time, true, false) != null) return check.Time;
        return null;
    }

    [Fact]
    public void ArrivalNeedsArmingDwellAndHeight()
    {
        RouteEngine engine = Engine();
        engine.Add(new Waypoint { Name = "A", CheckHeight = true }, 0);
        // Checks before 2 s only arm, and the dwell then needs 0.75 s, so arrival comes at 2.75
        // rather than 2.7.
        Assert.Equal(2.75, Arrive(engine, 0, (0, 0), (1.9, 0), (2, 0), (2.7, 0), (2.75, 0), (3, 0)));
        engine.Document.Points[0].Visited = false;
        // Leaving at 2.5 (offset 11) restarts the dwell. Being back inside at 2.6 gives arrival at
        // 2.6 + 0.75 = 3.35.
        Assert.Equal(3.35, Arrive(engine, 0, (0, 0), (2, 0), (2.5, 11), (2.6, 9), (3.3, 9), (3.35, 9)));
        engine.Document.Points[0].Visited = false;
        // With CheckHeight set, a height of 20 never arrives; with it cleared, the same height
        // arrives at 2.75.
        Assert.Null(Arrive(engine, 20, (0, 0), (2, 0), (3, 0), (4, 0)));
        engine.Document.Points[0].CheckHeight = false;
        Assert.Equal(2.75, Arrive(engine, 20, (0, 0), (2, 0), (2.75, 0)));
        engine.Document.Points[0].Visited = false;
        engine.SetPaused(true, 0);
        // A paused route never arrives, whatever the position.
        Assert.Null(Arrive(engine, 0, (0, 0), (2, 0), (3, 0), (4, 0)));
    }

    /// <summary>
    /// Appends the SHA-256 of the body, the 32-byte trailer that Decode checks.
    /// </summary>
    private static byte[] Sealed(byte[] body) => body.Concat(SHA256.HashData(body)).ToArray();

    [Fact]
    public void DecodeRefusesDamageTrailingDataAndOtherWorldsAndReadsLegacy()
    {
        var doc = new RouteDocument { World = 1, Character = 2 };
        doc.Points.Add(new Waypoint { Name = "Camp", X = 3, Visited = true });
        byte[] bytes = RouteStore.Encode(doc);
        byte[] damaged = (byte[])bytes.Clone();
        // One flipped bit in the body makes the stored hash stop matching.
        damaged[5] ^= 1;
        Assert.Equal("Route checksum mismatch", Assert.Throws<InvalidDataException>(() => RouteStore.Decode(damaged, 1, 2)).Message);
        // The old hash is dropped, one zero byte is appended and the result is resealed, so the
        // checksum passes and only the extra byte is refused.
        Assert.Equal("Trailing route data", Assert.Throws<InvalidDataException>(() => RouteStore.Decode(Sealed(bytes.Take(bytes.Length - 32).Append((byte)0).ToArray()), 1, 2)).Message);
        // Character 3 differs from the 2 in the file, so the route is refused as belonging
        // elsewhere.
        Assert.Equal("Route belongs to another world/character", Assert.Throws<InvalidDataException>(() => RouteStore.Decode(bytes, 1, 3)).Message);
        var legacy = new MemoryStream();
        using (var writer = new BinaryWriter(legacy))
        {
            // The legacy layout is written field by field: an int header, world and character as
            // longs, a bool, and a point count. Each point then has a length-prefixed UTF-8 Id and
            // name, three floats, a bool and an int.
            writer.Write(826496835); writer.Write(1L); writer.Write(2L); writer.Write(false); writer.Write(1);
            foreach (string text in new[] { doc.Points[0].Id, "Camp" }) { writer.Write((ushort)text.Length); writer.Write(Encoding.UTF8.GetBytes(text)); }
            writer.Write(3f); writer.Write(0f); writer.Write(0f); writer.Write(true); writer.Write(0);
        }
        Waypoint point = RouteStore.Decode(Sealed(legacy.ToArray()), 1, 2).Points.Single();
        // Name and X come from the legacy record, and Visited comes back false.
        Assert.Equal(("Camp", 3f, false), (point.Name, point.X, point.Visited));
    }

    [Fact]
    public void TrackedRecordsAreValidated()
    {
        // The second record has Id 2, so changing the first record's Id to 2 tests the duplicate
        // check.
        static void Check(bool valid, Action<TrackedRecord> change, long world = 7)
        {
            var record = new TrackedRecord { User = 5, Id = 1, Kind = 2, Name = "Portal" };
            change(record);
            var doc = new TrackedDocument { World = world, Character = 9, Records = new[] { record, new TrackedRecord { User = 5, Id = 2, Name = "Raft" } } };
            if (valid) TrackedStore.Validate(doc, world, 9);
            else Assert.Throws<InvalidDataException>(() => TrackedStore.Validate(doc, world, 9));
        }
        Check(true, r => { });
        // Kind 3 is out of range and Id 0 is refused. Other refusals are a duplicate Id, brackets
        // in the name, infinite X, Z below -50000 and a world id of 0 even when it matches.
        Check(false, r => r.Kind = 3);
        Check(false, r => r.Id = 0);
        Check(false, r => r.Id = 2);
        Check(false, r => r.Name = "<Portal>");
        Check(false, r => r.X = float.PositiveInfinity);
        Check(false, r => r.Z = -50001);
        Check(false, r => { }, 0);
    }

    [Fact]
    public void ColoursParse()
    {
        Color colour;
        // Names are trimmed and case-insensitive, three-digit hex repeats each digit, and an
        // unknown name returns false with DefaultColour.
        Assert.True(HudStyle.TryColour(" Gold ", out colour));
        Assert.Equal(new Color(212 / 255f, 175 / 255f, 55 / 255f, 1f), colour);
        Assert.True(HudStyle.TryColour("ff0", out colour));
        Assert.Equal(new Color(1f, 1f, 0f, 1f), colour);
        Assert.True(HudStyle.TryColour("gray", out colour));
        Assert.Equal(new Color(128 / 255f, 128 / 255f, 128 / 255f, 1f), colour);
        Assert.False(HudStyle.TryColour("nope", out colour));
        Assert.Equal(HudStyle.DefaultColour, colour);
    }

    [Fact]
    public void PinCategoriesAndIconScale()
    {
        MarkerKind Kind(int type) => MarkerSettings.Category(new Minimap.PinData { m_type = (Minimap.PinType)type });
        // Maps game pin types, and the plugin's types 40, 46 and 47, to marker categories; both 3
        // and 6 count as SavedPins.
        Assert.Equal(new[] { MarkerKind.SavedPins, MarkerKind.Deaths, MarkerKind.Beds, MarkerKind.SavedPins, MarkerKind.Pings, MarkerKind.OtherPins, MarkerKind.Bosses, MarkerKind.Players, MarkerKind.Events, MarkerKind.Pings, MarkerKind.Events, MarkerKind.Locations, MarkerKind.Locations, MarkerKind.SavedPins, MarkerKind.SavedPins, MarkerKind.OtherPins },
            new[] { 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 17, 40, 46, 47 }.Select(Kind));
        var settings = new MarkerSettings(new ConfigFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg"), false));
        settings.MarkerMinSize.Value = 1.2f;
        settings.MarkerMaxSize.Value = .5f;
        // Scale runs from the min size at distance 0 to the max size at 300: 150 gives 0.85, and
        // distances past 300 stay at 0.5. The min size may be larger than the max size.
        Assert.Equal(new[] { 1.2f, .85f, .5f, .5f }, new[] { 0f, 150f, 300f, 900f }.Select(settings.IconScale));
    }

    [Fact]
    public void ProjectionOntoTheMapWindow()
    {
        var uv = new Rect(.25f, .25f, .5f, .5f);
        var rect = new Rect(0, 0, 100, 100);
        // The numbers agree with a span of 2048 × 12 = 24576 centred on zero. -3072 gives u =
        // 0.375, which is (0.375 - 0.25) / 0.5 = 0.25 of the window, so x = 25; z 0 gives y = 50.
        Assert.True(ObjectMapView.Project(new Vector3(-3072f, 0f, 0f), 2048, 12f, uv, rect, out Vector2 local));
        Assert.Equal(new Vector2(25f, 50f), local);
        // A point outside the window, a zero size or a zero scale each make Project return false.
        Assert.False(ObjectMapView.Project(new Vector3(20000f, 0f, 0f), 2048, 12f, uv, rect, out _));
        Assert.False(ObjectMapView.Project(Vector3.zero, 0, 12f, uv, rect, out _));
        Assert.False(ObjectMapView.Project(Vector3.zero, 2048, 0f, uv, rect, out _));
    }
}
