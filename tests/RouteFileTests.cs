/*
 * Tests the route file through RouteStore as Plugin calls it. Save keeps the previous file as a
 * .bak copy. A damaged primary makes Load return the backup and a recovery message, and it moves
 * the damaged primary to a .corrupt-* file.
 */
using System.IO;
using System.Linq;
using CompassWaypointsClock;
using Xunit;

namespace Tests;

/// <summary>J8: the route file, through RouteStore as Plugin calls it.</summary>
public class RouteFileTests
{
    private static RouteDocument Route(params string[] names)
    {
        var doc = new RouteDocument { World = 7, Character = 9 };
        // Each point i gets distinct values (X = i * 10, Z = -i, only the first visited), so a
        // lossy round trip would show up in the encoded bytes.
        for (int i = 0; i < names.Length; i++) doc.Points.Add(new Waypoint { Name = names[i], X = i * 10, Y = 1, Z = -i, Visited = i == 0 });
        return doc;
    }

    private static string Folder() => Directory.CreateTempSubdirectory("cwc-route").FullName;

    [Fact]
    public void SaveThenLoadGivesTheSameDocumentAndKeepsThePreviousAsBak()
    {
        string path = Path.Combine(Folder(), "a.cwc");
        RouteDocument first = Route("Camp", "Mine"), second = Route("Camp");
        RouteStore.Save(path, first);
        RouteDocument loaded = RouteStore.Load(path, 7, 9, out string recovery);
        Assert.Null(recovery);
        Assert.Equal(RouteStore.Encode(first), RouteStore.Encode(loaded));
        RouteStore.Save(path, second);
        // Saving over an existing file turns the previous encoding into the .bak file byte for
        // byte.
        Assert.Equal(RouteStore.Encode(first), File.ReadAllBytes(path + ".bak"));
        Assert.Equal(RouteStore.Encode(second), File.ReadAllBytes(path));
    }

    [Fact]
    public void DamagedPrimaryIsRecoveredFromBakAndKept()
    {
        string folder = Folder(), path = Path.Combine(folder, "a.cwc");
        RouteStore.Save(path, Route("Camp", "Mine"));
        RouteStore.Save(path, Route("Camp"));
        byte[] damaged = File.ReadAllBytes(path);
        // Inverting every bit of byte 10 damages the primary so that it no longer decodes.
        damaged[10] ^= 0xFF;
        File.WriteAllBytes(path, damaged);
        RouteDocument loaded = RouteStore.Load(path, 7, 9, out string recovery);
        Assert.Equal("Recovered route backup; damaged original preserved.", recovery);
        // Two points means the document came from the backup, which holds the first, two-point
        // save.
        Assert.Equal(2, loaded.Points.Count);
        // The damaged primary is moved off its path rather than overwritten, and its bytes
        // reappear unchanged in a single corrupt copy.
        Assert.False(File.Exists(path));
        Assert.Equal(damaged, File.ReadAllBytes(Assert.Single(Directory.GetFiles(folder, "a.cwc.corrupt-*"))));
    }
}
