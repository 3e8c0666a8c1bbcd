/*
 * Persists a cache of tracked world objects as JsonUtility JSON followed by a SHA-256 of those
 * bytes, tied to one world and character. Validate is the shared gate: Encode runs it before
 * writing and Decode runs it after parsing. Only documents with version 1, nonzero matching ids,
 * at most Limit records and well-formed, unique records reach disk or callers. Load and Save use
 * the same temp-file, replace-with-backup and corrupt-rename scheme as the route file, and the
 * recovered flag reports that the backup was used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace CompassWaypointsClock;

/// <summary>
/// JsonUtility stores only these public fields; Position and Uid are not serialized and just
/// repackage them.
/// </summary>
[Serializable]
internal sealed class TrackedRecord
{
    public long User;
    public uint Id;
    public int Prefab;
    public int Kind;
    public string Name;
    public float X;
    public float Y;
    public float Z;

    internal Vector3 Position
    {
        get { return new Vector3(X, Y, Z); }
        set
        {
            X = value.x;
            Y = value.y;
            Z = value.z;
        }
    }

    internal ZDOID Uid
    {
        get { return new ZDOID(User, Id); }
    }
}

[Serializable]
internal sealed class TrackedDocument
{
    public long World;
    public long Character;
    /// <summary>
    /// Any value other than 1 makes Validate reject the document.
    /// </summary>
    public int Version = 1;
    /// <summary>
    /// An empty array default lets a fresh document pass Validate and save.
    /// </summary>
    public TrackedRecord[] Records = new TrackedRecord[0];
}

/// <summary>
/// JSON object cache followed by a SHA-256 checksum of the JSON bytes.
/// </summary>
internal static class TrackedStore
{
    internal const int Limit = 4096;
    private const int MaxBytes = 2097152;
    private const int HashSize = 32;

    internal static void Validate(TrackedDocument d, long world, long character)
    {
        // Encode passes the document's own ids, so on save this only requires nonzero ids. Decode
        // passes the expected ids, which must match.
        if (d == null || d.Version != 1 || d.World != world || d.Character != character || world == 0L || character == 0L || d.Records == null || d.Records.Length > Limit)
            throw new InvalidDataException("Invalid object cache identity or size");
        HashSet<string> seen = new HashSet<string>();
        foreach (TrackedRecord record in d.Records)
        {
            // Kind must be 0 to 2, and Name must be unchanged by NavigationMath.Clean. Each
            // coordinate must be finite and within 50000 of zero. The User:Id key, such as "12:7",
            // must be unique.
            if (record == null || record.Id == 0u || record.User == 0L || record.Kind < 0 || record.Kind > 2 ||
                record.Name == null || record.Name != NavigationMath.Clean(record.Name) ||
                !NavigationMath.Finite(record.X) || !NavigationMath.Finite(record.Y) || !NavigationMath.Finite(record.Z) ||
                Math.Abs(record.X) > 50000f || Math.Abs(record.Y) > 50000f || Math.Abs(record.Z) > 50000f ||
                !seen.Add(record.User + ":" + record.Id))
                throw new InvalidDataException("Invalid object cache record");
        }
    }

    internal static byte[] Encode(TrackedDocument d)
    {
        Validate(d, d.World, d.Character);
        byte[] json = Encoding.UTF8.GetBytes(JsonUtility.ToJson(d));
        using (MemoryStream stream = new MemoryStream())
        {
            stream.Write(json, 0, json.Length);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(json);
                stream.Write(hash, 0, hash.Length);
            }
            return stream.ToArray();
        }
    }

    internal static TrackedDocument Decode(byte[] data, long world, long character)
    {
        // The minimum of 34 allows the 32-byte hash plus a two-byte body such as "{}".
        if (data == null || data.Length < 34 || data.Length > MaxBytes)
            throw new InvalidDataException("Invalid object cache length");
        int bodyLength = data.Length - HashSize;
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(data, 0, bodyLength);
            for (int i = 0; i < HashSize; i++)
                if (hash[i] != data[bodyLength + i])
                    throw new InvalidDataException("Object cache checksum mismatch");
        }
        // The hash is checked before parsing, and the throwing decoder makes bad UTF-8 an
        // ArgumentException-derived error that Load catches.
        TrackedDocument doc = JsonUtility.FromJson<TrackedDocument>(new UTF8Encoding(false, true).GetString(data, 0, bodyLength));
        // Validation uses the caller's ids, so a cache from another world or character is refused
        // here.
        Validate(doc, world, character);
        return doc;
    }

    private static TrackedDocument Read(string path, long world, long character)
    {
        if (new FileInfo(path).Length > MaxBytes)
            throw new InvalidDataException("Oversized object cache");
        return Decode(File.ReadAllBytes(path), world, character);
    }

    internal static TrackedDocument Load(string path, long world, long character, out bool recovered)
    {
        recovered = false;
        if (!File.Exists(path) && !File.Exists(path + ".bak"))
            return new TrackedDocument { World = world, Character = character };
        try
        {
            return Read(path, world, character);
        }
        catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is ArgumentException)
        {
            // A failing backup throws before the rename, so the damaged main file is only moved
            // aside once a good copy is in hand.
            TrackedDocument backup = Read(path + ".bak", world, character);
            if (File.Exists(path))
                File.Move(path, path + ".corrupt-" + Guid.NewGuid().ToString("N"));
            recovered = true;
            return backup;
        }
    }

    internal static void Save(string path, TrackedDocument d)
    {
        byte[] bytes = Encode(d);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        string temp = path + ".tmp";
        using (FileStream file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            file.Write(bytes, 0, bytes.Length);
            // The data reaches disk before the replace, so the main file or .bak always holds a
            // complete copy.
            file.Flush(true);
        }
        if (File.Exists(path))
        {
            File.Replace(temp, path, path + ".bak");
            return;
        }
        File.Move(temp, path);
    }
}
