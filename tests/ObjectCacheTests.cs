/*
 * Tests the tracked-object cache through TrackedStore as it is called in play. It checks a plain
 * save and load round trip. It also checks recovery when the primary file is damaged, either by
 * flipped bits or by a truncated JSON body sealed with a matching SHA-256 suffix. In both damage
 * cases Load must fall back to the backup from the previous save and set aside the damaged bytes.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CompassWaypointsClock;
using Xunit;

namespace Tests;

/// <summary>J11: the object cache, through TrackedStore as ObjectTracker calls it.</summary>
public class ObjectCacheTests
{
    /// <summary>
    /// World 7 and character 9 match the ids passed to Load, so the document is accepted for this
    /// world and character.
    /// </summary>
    private static TrackedDocument Cache(string name) => new TrackedDocument
    {
        World = 7, Character = 9,
        Records = new[] { new TrackedRecord { User = 5, Id = 1, Prefab = 42, Kind = 0, Name = name, X = 1.5f, Y = 2, Z = -3 } },
    };

    [Fact]
    public void SaveThenLoadGivesTheSameRecords()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("cwc-objects").FullName, "a.objects");
        TrackedStore.Save(path, Cache("Longship"));
        TrackedDocument loaded = TrackedStore.Load(path, 7, 9, out bool recovered);
        Assert.False(recovered);
        // Comparing Encode output checks every field of the loaded document in one assertion.
        Assert.Equal(TrackedStore.Encode(Cache("Longship")), TrackedStore.Encode(loaded));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DamagedCacheIsRecoveredFromBakAndKept(bool malformedJsonUnderAGoodChecksum)
    {
        string folder = Directory.CreateTempSubdirectory("cwc-objects").FullName, path = Path.Combine(folder, "a.objects");
        TrackedStore.Save(path, Cache("Karve"));
        // The second save keeps the Karve document as the backup, which is the version recovery
        // must return.
        TrackedStore.Save(path, Cache("Longship"));
        byte[] json = Encoding.UTF8.GetBytes("{\"World\":7,\"Character\":9,\"Records\":[");
        // The true case seals truncated JSON with its own SHA-256, so the checksum passes and only
        // parsing fails. The false case XORs every byte with 1, so the checksum itself fails.
        byte[] damaged = malformedJsonUnderAGoodChecksum ? json.Concat(SHA256.HashData(json)).ToArray() : File.ReadAllBytes(path).Select(b => (byte)(b ^ 1)).ToArray();
        File.WriteAllBytes(path, damaged);
        TrackedDocument loaded = TrackedStore.Load(path, 7, 9, out bool recovered);
        Assert.True(recovered);
        Assert.Equal("Karve", loaded.Records.Single().Name);
        // The damaged bytes are kept unchanged in exactly one a.objects.corrupt-* file.
        Assert.Equal(damaged, File.ReadAllBytes(Assert.Single(Directory.GetFiles(folder, "a.objects.corrupt-*"))));
    }
}
