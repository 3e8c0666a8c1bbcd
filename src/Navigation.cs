/*
 * Holds the route data model, the geometry and clock helpers, and the engine that edits a route.
 * RouteEngine keeps a validated private clone of a RouteDocument. Every successful edit first goes
 * through Before, which pushes an undo snapshot, bumps Revision and re-arms arrival detection.
 * Arrive is polled with the player's position and watches only the first unvisited waypoint. It
 * returns a labelled copy once the player has stayed inside the radius for 0.75 seconds after a
 * two-second arming delay. That reached waypoint is then removed or marked visited.
 */
using System;
using System.Collections.Generic;

namespace CompassWaypointsClock
{
public sealed class Waypoint
{
    /// <summary>
    /// Always 32 hex digits (Guid "N" format), which Valid checks for.
    /// </summary>
    public string Id = Guid.NewGuid().ToString("N");
    public string Name = "Waypoint";
    public float X, Y, Z;
    public bool CheckHeight = true;
    public bool Visited;
    /// <summary>
    /// Every field is a value type or an immutable string, so the shallow clone shares nothing
    /// mutable with the source.
    /// </summary>
    public Waypoint Copy() { return (Waypoint)MemberwiseClone(); }
}
public sealed class SavedRoute { public string Name; public readonly List<Waypoint> Points = new List<Waypoint>(); }
public sealed class RouteDocument
{
    public long World, Character;
    public bool Paused;
    public readonly List<Waypoint> Points = new List<Waypoint>();
    public readonly List<SavedRoute> Plans = new List<SavedRoute>();
}
public static class NavigationMath
{
    public static bool Finite(float n) { return !float.IsNaN(n) && !float.IsInfinity(n); }
    /// <summary>
    /// Measured clockwise from +Z toward +X. For example, dx=1, dz=0 gives 90, and dx=-1, dz=0
    /// gives -90+360=270.
    /// </summary>
    public static float Bearing(float dx, float dz) { return (float)((Math.Atan2(dx, dz) * 180.0 / Math.PI) + 360.0) % 360f; }
    /// <summary>
    /// Signed turn from heading to bearing in [-180, 180). For bearing 10 and heading 350:
    /// 10-350+540=200, 200%360=200, (200+360)%360=200, 200-180=20, so 20 degrees to the right. The
    /// second modulo keeps very negative differences positive.
    /// </summary>
    public static float Delta(float bearing, float heading) { return (((bearing - heading + 540f) % 360f) + 360f) % 360f - 180f; }
    public static float Distance(float dx, float dz) { return (float)Math.Sqrt((double)dx * dx + (double)dz * dz); }
    /// <summary>
    /// Strips control characters, angle brackets and surrogate halves, and keeps at most 48
    /// characters. It trims again at the end because dropped or truncated characters can leave edge
    /// spaces. Null becomes an empty string.
    /// </summary>
    public static string Clean(string value)
    {
        if (value == null) return "";
        List<char> keep = new List<char>(); string s = value.Trim();
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i]; if (char.IsControl(c) || c == '<' || c == '>' || char.IsSurrogate(c)) continue;
            if (keep.Count < 48) keep.Add(c);
        }
        return new string(keep.ToArray()).Trim();
    }
    public static bool Valid(Waypoint p)
    {
        // The name must already be in cleaned form, so a stored name always survives Clean
        // unchanged. Coordinates must be finite and within 50000 of zero on each axis.
        return p != null && p.Id != null && p.Id.Length == 32 && IsId(p.Id) && p.Name != null && p.Name.Length <= 48 && p.Name == Clean(p.Name) && Finite(p.X) && Finite(p.Y) && Finite(p.Z) && Math.Abs(p.X) <= 50000 && Math.Abs(p.Y) <= 50000 && Math.Abs(p.Z) <= 50000;
    }
    private static bool IsId(string s) { Guid g; return Guid.TryParseExact(s, "N", out g); }
    public static string Clock(float fraction, bool twelveHour)
    {
        if (!Finite(fraction)) return "--:--";
        // Uses only the fractional part of the day. For example, 0.5 gives 720 minutes, shown as
        // "12:00" or "12:00 pm", and -0.25 becomes 0.75, giving 1080 minutes, shown as "18:00".
        // The +1440 and %1440 keep the result in range.
        int minutes = ((int)Math.Floor((fraction - Math.Floor(fraction)) * 1440d) + 1440) % 1440;
        int hour = minutes / 60;
        // Maps hour 0 to 12 am and hour 13 to 1 pm: (13+11)%12+1=1.
        if (twelveHour) return ((hour + 11) % 12 + 1) + ":" + (minutes % 60).ToString("00") + (hour < 12 ? " am" : " pm");
        return hour.ToString("00") + ":" + (minutes % 60).ToString("00");
    }
    public static string VagueClock(float fraction)
    {
        if (!Finite(fraction)) return "--";
        float hour = (float)(fraction - Math.Floor(fraction)) * 24f;
        // The Midnight band wraps around the day boundary, covering 23:00 through 00:59.
        if (hour >= 23f || hour < 1f) return "Midnight";
        if (hour < 4f) return "Late night";
        if (hour < 7f) return "Early morning";
        if (hour < 10f) return "Morning";
        if (hour < 12f) return "Late morning";
        if (hour < 14f) return "Midday";
        if (hour < 17f) return "Afternoon";
        if (hour < 20f) return "Evening";
        if (hour < 22f) return "Late evening";
        return "Night";
    }
}
public sealed class RouteEngine
{
    public const int MaxPoints = 128;
    public const int MaxPlans = 16;
    public RouteDocument Document { get; private set; }
    public int Revision { get; private set; }

    /// <summary>
    /// Returns -1 when the list is empty or every point is visited.
    /// </summary>
    public int ActiveIndex { get { return Document.Points.FindIndex(delegate(Waypoint candidate) { return !candidate.Visited; }); } }
    public string Label(int index) { return "Waypoint " + (index + 1); }
    public int FindNearest(float x, float z, float radius)
    {
        // Compares horizontal distance only. Because of <=, the later of two equally near points
        // wins. Returns -1 for bad input or when nothing lies within the radius.
        int best = -1; float distance = radius;
        if (!NavigationMath.Finite(x) || !NavigationMath.Finite(z) || !NavigationMath.Finite(radius) || radius < 0) return best;
        for (int i = 0; i < Document.Points.Count; i++)
        {
            Waypoint point = Document.Points[i]; float d = NavigationMath.Distance(point.X - x, point.Z - z);
            if (d <= distance) { distance = d; best = i; }
        }
        return best;
    }
    /// <summary>
    /// Snapshots taken before each edit, at most 20, with the newest on top.
    /// </summary>
    private readonly Stack<RouteDocument> undo = new Stack<RouteDocument>();
    /// <summary>
    /// armedAt is the earliest time arrival may fire. insideSince is -1 while the player is
    /// outside. tracking is the Id of the waypoint being watched.
    /// </summary>
    private double armedAt, insideSince = -1; private string tracking;

    public RouteEngine(RouteDocument doc)
    {
        // Validates first, then clones, so later changes to the caller's document cannot reach the
        // engine.
        Validate(doc);
        Document = Clone(doc);
    }
    public static void Validate(RouteDocument doc)
    {
        if (doc == null || doc.World == 0 || doc.Character == 0 || doc.Plans.Count > MaxPlans) throw new ArgumentException("Invalid route document");
        ValidatePoints(doc.Points);
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (SavedRoute plan in doc.Plans)
        {
            // Saved route names must be non-empty, already cleaned and unique ignoring case.
            if (plan == null || string.IsNullOrEmpty(plan.Name) || plan.Name != NavigationMath.Clean(plan.Name) || !names.Add(plan.Name)) throw new ArgumentException("Invalid saved route name");
            ValidatePoints(plan.Points);
        }
    }
    private static void ValidatePoints(List<Waypoint> points)
    {
        if (points.Count > MaxPoints) throw new ArgumentException("Too many waypoints");
        HashSet<string> ids = new HashSet<string>();
        foreach (Waypoint point in points) if (!NavigationMath.Valid(point) || !ids.Add(point.Id)) throw new ArgumentException("Invalid or duplicate waypoint");
    }
    public static RouteDocument Clone(RouteDocument d)
    {
        RouteDocument c = new RouteDocument { World = d.World, Character = d.Character, Paused = d.Paused };
        foreach (Waypoint w in d.Points) c.Points.Add(w.Copy());
        foreach (SavedRoute plan in d.Plans) { SavedRoute copy = new SavedRoute { Name = plan.Name }; foreach (Waypoint w in plan.Points) copy.Points.Add(w.Copy()); c.Plans.Add(copy); }
        return c;
    }
    /// <summary>
    /// When 20 snapshots exist, ToArray lists them newest first. Re-pushing indices 18 down to 0
    /// drops the oldest (index 19) and keeps the order. Callers invoke this only after their checks
    /// pass, so rejected edits leave undo and Revision untouched.
    /// </summary>
    private void Before(double now) { if (undo.Count == 20) { RouteDocument[] all = undo.ToArray(); undo.Clear(); for (int i = 18; i >= 0; i--) undo.Push(all[i]); } undo.Push(Clone(Document)); Revision++; ResetArrival(now); }
    /// <summary>
    /// Arrival cannot fire within two seconds of any edit, undo or reset.
    /// </summary>
    public void ResetArrival(double now) { tracking = null; insideSince = -1; armedAt = now + 2; }
    public bool Add(Waypoint p, double now)
    {
        if (!NavigationMath.Valid(p) || Document.Points.Count >= MaxPoints || Document.Points.Exists(delegate(Waypoint wp) { return wp.Id == p.Id; })) return false;
        // Stores a copy so later changes to the caller's object do not alter the route.
        Before(now); Document.Points.Add(p.Copy()); return true;
    }
    public bool Remove(int index, double now)
    {
        if (index < 0 || index >= Document.Points.Count) return false; Before(now);
        Document.Points.RemoveAt(index); return true;
    }
    public bool Move(int from, int to, double now)
    {
        if (from < 0 || to < 0 || from >= Document.Points.Count || to >= Document.Points.Count || from == to) return false;
        // The insert index applies after removal. For [A,B,C], moving 0 to 2 gives [B,C] and then
        // [B,C,A].
        Before(now); Waypoint w = Document.Points[from]; Document.Points.RemoveAt(from); Document.Points.Insert(to, w); return true;
    }
    public bool Rename(int index, string name, double now) { name = NavigationMath.Clean(name); if (name.Length == 0 || index < 0 || index >= Document.Points.Count || Document.Points[index].Name == name) return false; Before(now); Document.Points[index].Name = name; return true; }
    /// <summary>
    /// Records an undo step only when the value actually changes.
    /// </summary>
    public void SetPaused(bool paused, double now) { if (Document.Paused != paused) { Before(now); Document.Paused = paused; } }
    public bool Clear(double now) { if (Document.Points.Count == 0) return false; Before(now); Document.Points.Clear(); return true; }
    public bool Undo(double now)
    {
        if (undo.Count == 0) return false;
        // Undo pushes no snapshot of its own, but it still bumps Revision so the restored state
        // counts as unsaved.
        Document = undo.Pop(); Revision++; ResetArrival(now); return true;
    }
    public bool SavePlan(string name, double now)
    {
        // Fails on an empty cleaned name, an empty route, a full plan list or a name clash
        // ignoring case.
        name = NavigationMath.Clean(name); if (name.Length == 0 || Document.Points.Count == 0 || Document.Plans.Count >= MaxPlans || Document.Plans.Exists(delegate(SavedRoute p) { return string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase); })) return false;
        Before(now); SavedRoute r = new SavedRoute { Name = name }; foreach (Waypoint w in Document.Points) r.Points.Add(w.Copy()); Document.Plans.Add(r); return true;
    }
    public bool LoadPlan(int index, double now)
    {
        if (index < 0 || index >= Document.Plans.Count) return false;
        // Replaces the live points with copies of the plan and pauses, so arrival detection stays
        // off until unpaused.
        Before(now); Document.Points.Clear(); foreach (Waypoint w in Document.Plans[index].Points) Document.Points.Add(w.Copy()); Document.Paused = true; return true;
    }
    public bool DeletePlan(int index, double now) { if (index < 0 || index >= Document.Plans.Count) return false; Before(now); Document.Plans.RemoveAt(index); return true; }

    public Waypoint Arrive(float x, float y, float z, float radius, float heightTolerance, double now, bool eligible, bool autoRemove = true)
    {
        // Any disqualifying input also clears the dwell timer and re-arms, so arrival needs a
        // fresh two-second wait.
        if (!eligible || Document.Paused || Document.Points.Count == 0 || !NavigationMath.Finite(x) || !NavigationMath.Finite(y) || !NavigationMath.Finite(z) || !NavigationMath.Finite(radius) || radius < 1 || !NavigationMath.Finite(heightTolerance) || heightTolerance < 0) { ResetArrival(now); return null; }
        int index = ActiveIndex;
        if (index < 0) { ResetArrival(now); return null; }
        Waypoint point = Document.Points[index];
        // Switching to a new target re-arms for at least two seconds, keeping any later arming
        // time already set.
        if (tracking != point.Id) { tracking = point.Id; insideSince = -1; armedAt = Math.Max(armedAt, now + 2); }
        // Height is compared only for points with CheckHeight set.
        bool inside = NavigationMath.Distance(point.X - x, point.Z - z) <= radius && (!point.CheckHeight || Math.Abs(point.Y - y) <= heightTolerance);
        if (!inside || now < armedAt) { insideSince = -1; return null; }
        // The first inside sample only starts the timer. With samples every 0.1s from t=10.0, the
        // first return happens at t=10.8, the first sample at least 0.75s later.
        if (insideSince < 0) { insideSince = now; return null; }
        if (now - insideSince < .75) return null;
        // The label uses the position before removal, for example index 0 gives "Waypoint 1".
        Waypoint result = point.Copy(); result.Name = Label(index);
        Before(now);
        // Marking the point Visited moves ActiveIndex on to the next unvisited point.
        if (autoRemove) Document.Points.RemoveAt(index); else point.Visited = true;
        return result;
    }
}
}
