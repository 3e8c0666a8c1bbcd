/*
 * Turns a RouteDocument into a compact binary file and back, and guards what is stored with a
 * checksum and a backup copy. Encode validates the document, writes the magic, world and character
 * ids, paused flag, current waypoints and then each named saved route, and appends a SHA-256 of
 * that body. Decode checks the length and the hash before parsing anything, accepts the legacy
 * magic, whose waypoints lack a visited flag, and rejects data for another world or character.
 * Save writes a flushed temp file and swaps it in, keeping the previous file as .bak. Load falls
 * back to that .bak and renames a damaged main file aside.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CompassWaypointsClock;

/// <summary>
/// Binary route file: header, waypoints and saved routes, followed by a
/// SHA-256 checksum of everything before it.
/// </summary>
public static class RouteStore
{
    /// <summary>
    /// Magic of the older layout without the per-waypoint visited flag; Decode accepts it, but
    /// Encode only ever writes Magic.
    /// </summary>
    private const int LegacyMagic = 826496835;
    private const int Magic = 843274051;
    /// <summary>
    /// One mebibyte cap on the whole file, checksum included, checked before the bytes are read and
    /// again before decoding.
    /// </summary>
    private const int MaxBytes = 1048576;
    /// <summary>
    /// Length of a SHA-256 digest, which fills the last 32 bytes of every file.
    /// </summary>
    private const int HashSize = 32;

    /// <summary>
    /// Writes a two-byte unsigned byte count and then the UTF-8 bytes; the reader below expects
    /// exactly this prefix.
    /// </summary>
    private static void Text(BinaryWriter writer, string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        writer.Write((ushort)bytes.Length);
        writer.Write(bytes);
    }

    /// <summary>
    /// The limit counts characters, so the raw byte count is rejected first at four bytes per
    /// allowed character. For example, a limit of 48 permits at most 192 bytes before anything is
    /// decoded.
    /// </summary>
    private static string Text(BinaryReader reader, int limit)
    {
        int length = reader.ReadUInt16();
        if (length > limit * 4)
            throw new InvalidDataException("Text too long");
        byte[] bytes = reader.ReadBytes(length);
        // ReadBytes returns fewer bytes at the end of the stream, so a truncated string becomes an
        // EndOfStreamException that Load treats as damage.
        if (bytes.Length != length)
            throw new EndOfStreamException();
        // A throwing decoder turns malformed UTF-8 into an ArgumentException-derived error, which
        // Load also catches.
        string text = new UTF8Encoding(false, true).GetString(bytes);
        if (text.Length > limit)
            throw new InvalidDataException("Text too long");
        return text;
    }

    /// <summary>
    /// The field order here must match the reader exactly, because nothing in the stream names the
    /// fields.
    /// </summary>
    private static void Points(BinaryWriter writer, List<Waypoint> points)
    {
        writer.Write(points.Count);
        foreach (Waypoint point in points)
        {
            Text(writer, point.Id);
            Text(writer, point.Name);
            writer.Write(point.X);
            writer.Write(point.Y);
            writer.Write(point.Z);
            writer.Write(point.CheckHeight);
            writer.Write(point.Visited);
        }
    }

    private static void Points(BinaryReader reader, List<Waypoint> points, bool legacy)
    {
        int count = reader.ReadInt32();
        // The count is bounded before any waypoint is built, so a corrupt count cannot drive a
        // huge loop.
        if (count < 0 || count > RouteEngine.MaxPoints)
            throw new InvalidDataException("Invalid waypoint count");
        for (int i = 0; i < count; i++)
        {
            // Initializer members run in the written order; for legacy data the && short-circuits,
            // so no visited byte is consumed and Visited stays false.
            points.Add(new Waypoint
            {
                Id = Text(reader, 32),
                Name = Text(reader, 48),
                X = reader.ReadSingle(),
                Y = reader.ReadSingle(),
                Z = reader.ReadSingle(),
                CheckHeight = reader.ReadBoolean(),
                // Legacy files carry no visited flag.
                Visited = !legacy && reader.ReadBoolean()
            });
        }
    }

    public static byte[] Encode(RouteDocument doc)
    {
        // Validation comes first, so an invalid document throws before any bytes exist and is
        // never saved.
        RouteEngine.Validate(doc);
        using (MemoryStream stream = new MemoryStream())
        {
            // The writer leaves the stream open and flushes when disposed, so the body is complete
            // before ToArray and the hash can still be appended.
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(Magic);
                writer.Write(doc.World);
                writer.Write(doc.Character);
                writer.Write(doc.Paused);
                Points(writer, doc.Points);
                writer.Write(doc.Plans.Count);
                foreach (SavedRoute plan in doc.Plans)
                {
                    Text(writer, plan.Name);
                    Points(writer, plan.Points);
                }
            }
            byte[] body = stream.ToArray();
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(body);
                // The stream position is at the end of the body, so the digest lands directly
                // after it.
                stream.Write(hash, 0, hash.Length);
            }
            return stream.ToArray();
        }
    }

    public static RouteDocument Decode(byte[] bytes, long world, long character)
    {
        // The minimum of 61 is the emptiest file: magic 4, world 8, character 8, paused 1, point
        // count 4 and plan count 4 give 29 bytes, plus the 32-byte hash.
        if (bytes == null || bytes.Length < 61 || bytes.Length > MaxBytes)
            throw new InvalidDataException("Invalid route file length");
        int bodyLength = bytes.Length - HashSize;
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(bytes, 0, bodyLength);
            for (int i = 0; i < HashSize; i++)
                if (hash[i] != bytes[bodyLength + i])
                    throw new InvalidDataException("Route checksum mismatch");
        }
        // The reader sees only the body, so a truncated field ends in EndOfStreamException instead
        // of reading the hash as data.
        using (MemoryStream stream = new MemoryStream(bytes, 0, bodyLength))
        using (BinaryReader reader = new BinaryReader(stream))
        {
            int magic = reader.ReadInt32();
            if (magic != Magic && magic != LegacyMagic)
                throw new InvalidDataException("Unsupported route format");
            bool legacy = magic == LegacyMagic;
            RouteDocument doc = new RouteDocument
            {
                World = reader.ReadInt64(),
                Character = reader.ReadInt64(),
                Paused = reader.ReadBoolean()
            };
            // Identity is checked before any waypoints are read, so another save's route is
            // refused early.
            if (doc.World != world || doc.Character != character)
                throw new InvalidDataException("Route belongs to another world/character");
            Points(reader, doc.Points, legacy);
            int planCount = reader.ReadInt32();
            if (planCount < 0 || planCount > RouteEngine.MaxPlans)
                throw new InvalidDataException("Invalid saved route count");
            for (int i = 0; i < planCount; i++)
            {
                SavedRoute plan = new SavedRoute { Name = Text(reader, 48) };
                Points(reader, plan.Points, legacy);
                doc.Plans.Add(plan);
            }
            // Every body byte must be consumed; leftover bytes mean the counts and the content
            // disagree.
            if (stream.Position != bodyLength)
                throw new InvalidDataException("Trailing route data");
            // The parsed document passes the same validation Encode applies, so Load never returns
            // something Save would refuse.
            RouteEngine.Validate(doc);
            return doc;
        }
    }

    private static RouteDocument Read(string path, long world, long character)
    {
        if (new FileInfo(path).Length > MaxBytes)
            throw new InvalidDataException("Oversized route file");
        return Decode(File.ReadAllBytes(path), world, character);
    }

    public static RouteDocument Load(string path, long world, long character, out string recovery)
    {
        recovery = null;
        // When neither the file nor its backup exists, an empty document bound to the requested
        // identity is returned and recovery stays null.
        if (!File.Exists(path) && !File.Exists(path + ".bak"))
            return new RouteDocument { World = world, Character = character };
        try
        {
            return Read(path, world, character);
        }
        catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is ArgumentException)
        {
            // If the backup fails too, its exception propagates before the rename, leaving the
            // original untouched.
            RouteDocument backup = Read(path + ".bak", world, character);
            if (File.Exists(path))
                File.Move(path, path + ".corrupt-" + Guid.NewGuid().ToString("N"));
            recovery = "Recovered route backup; damaged original preserved.";
            return backup;
        }
    }

    public static void Save(string path, RouteDocument doc)
    {
        byte[] bytes = Encode(doc);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        string temp = path + ".tmp";
        using (FileStream file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            file.Write(bytes, 0, bytes.Length);
            // Flush(true) forces the bytes to disk before the temp file replaces anything.
            file.Flush(true);
        }
        if (File.Exists(path))
        {
            // Replace swaps the new file in and keeps the previous one as .bak, which Load can
            // fall back to.
            File.Replace(temp, path, path + ".bak");
            return;
        }
        File.Move(temp, path);
    }
}
