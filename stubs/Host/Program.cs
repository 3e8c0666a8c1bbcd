// Stand-in for the game with its mod loader: the start. It loads the plugin as the loader does, plays
// the game's world and the player's hands from typed commands (the README lists them), and prints
// what the screen and the speakers would show. The plugin's own code does all the work.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using CarturMapPins;
using CompassWaypointsClock;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

internal static class Program
{
    private static readonly Dictionary<uint, GameObject> spawned = new Dictionary<uint, GameObject>();
    private static readonly string MapPinsId = typeof(MapPinsPlugin).GetCustomAttribute<BepInPlugin>().GUID;
    private static BaseUnityPlugin plugin;

    private static int Main(string[] args)
    {
        string config = Path.Combine("BepInEx", "config");
        var mods = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--config" && i + 1 < args.Length) config = args[++i];
            else if (args[i] == "--mod" && i + 1 < args.Length) mods.Add(args[++i]);
            else { System.Console.Error.WriteLine("usage: Host [--config DIR] [--mod GUID]... < commands.txt"); return 2; }
        }
        Paths.ConfigPath = Path.GetFullPath(config);
        foreach (string guid in mods)
        {
            // Only the map-pins mod is really loaded; any other GUID gets a bare PluginInfo with
            // no instance, where BepInEx's entries carry the plugin's metadata and its instance.
            if (guid == MapPinsId) Chainloader.Load(typeof(MapPinsPlugin));
            else Chainloader.PluginInfos[guid] = new PluginInfo();
        }
        // The plugin's constructor adds its own PluginInfos entry, so it is listed before its
        // Awake runs; here the mods named with --mod always come first, where BepInEx orders
        // plugins by their declared dependencies.
        plugin = Chainloader.Load(typeof(Plugin));
        string line;
        while ((line = System.Console.In.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            System.Console.WriteLine("> " + line);
            if (line == "quit") break;
            try { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is OverflowException)
            {
                System.Console.WriteLine("malformed command: " + line);
            }
        }
        Object.Destroy(plugin.gameObject);
        return 0;
    }

    private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static void Frames(float seconds, float step)
    {
        for (int i = 0, count = (int)Math.Round(seconds / step); i < count; i++) PlayerLoop.Frame(step);
    }

    private static void Run(string[] a)
    {
        Minimap map = Minimap.instance;
        Player player = Player.m_localPlayer;
        bool needsWorld = a[0] is "player" or "camera" or "state" or "time" or "map" or "pointer" or "mapclick" or "pin" or "spawn";
        if (needsWorld && !map) { System.Console.WriteLine("no world: enter one first"); return; }
        switch (a[0])
        {
            case "enter":
                GameWorld.Enter(long.Parse(a[1], CultureInfo.InvariantCulture), long.Parse(a[2], CultureInfo.InvariantCulture));
                PlayerLoop.Frame(.1f);
                break;
            case "leave":
                spawned.Clear();
                GameWorld.Leave();
                PlayerLoop.Frame(.1f);
                break;
            case "run": Frames(F(a[1]), a.Length > 2 ? F(a[2]) : .1f); break;
            case "player":
                player.transform.position = new Vector3(F(a[1]), F(a[2]), F(a[3]));
                if (a.Length > 4) player.transform.eulerAngles = new Vector3(0f, F(a[4]), 0f);
                break;
            case "camera": Utils.GetMainCamera().transform.eulerAngles = new Vector3(0f, F(a[1]), 0f); break;
            case "state": State(a[1], a[2] == "on" ? true : a[2] == "off" ? false : throw new FormatException()); break;
            case "time": EnvMan.instance.m_dayFraction = F(a[1]); break;
            case "map": map.m_mode = Enum.Parse<Minimap.MapMode>(a[1], true); break;
            case "keys":
                ZInput.m_held.Clear();
                foreach (string key in a.Skip(1))
                    ZInput.m_held.Add(key == "ctrl" ? KeyCode.LeftControl : key == "alt" ? KeyCode.LeftAlt : key == "shift" ? KeyCode.LeftShift : throw new FormatException());
                break;
            case "pointer":
                ZInput.pointerPosition = a[1] == "screen" ? new Vector3(F(a[2]), F(a[3]), 0f) : map.WorldToScreenPoint(new Vector3(F(a[1]), 0f, F(a[2])));
                break;
            case "mapclick":
                if (a[1] == "left") map.OnMapLeftClick();
                else if (a[1] == "double") map.OnMapDblClick();
                else if (a[1] == "right") map.RemovePinUnderPointer();
                else throw new FormatException();
                break;
            case "press": Press(a); break;
            case "pin":
                map.AddPin(new Vector3(F(a[1]), 0f, F(a[2])), Enum.Parse<Minimap.PinType>(a[3], true), string.Join(" ", a.Skip(4)), true, false);
                break;
            case "spawn": Spawn(a[1], F(a[2]), F(a[3]), string.Join(" ", a.Skip(4))); break;
            case "move": Spawned(a[1]).transform.position = new Vector3(F(a[2]), 0f, F(a[3])); break;
            case "despawn":
                GameWorld.Despawn(Spawned(a[1]));
                spawned.Remove(uint.Parse(a[1], CultureInfo.InvariantCulture));
                break;
            case "set":
                // The indexer here gives null for an unknown setting, where BepInEx's throws
                // KeyNotFoundException; a value that does not parse throws from SetSerializedValue
                // and ends as a malformed command, where BepInEx logs a warning and keeps the old
                // value.
                var entry = plugin.Config[string.Join(" ", a.Skip(1).Take(a.Length - 3)), a[a.Length - 2]];
                if (entry == null) System.Console.WriteLine("no such setting");
                else entry.SetSerializedValue(a[a.Length - 1]);
                break;
            case "api": Api(a); break;
            case "cartur": Cartur(a); break;
            case "show": Show(a.Length > 1 ? string.Join(" ", a.Skip(1)) : null); break;
            default: System.Console.WriteLine("unknown command: " + a[0]); break;
        }
    }

    private static void State(string name, bool on)
    {
        Player player = Player.m_localPlayer;
        switch (name)
        {
            case "dead": player.m_dead = on; break;
            case "teleporting": player.m_teleporting = on; break;
            case "cutscene": player.m_cutscene = on; break;
            case "hud": Hud.instance.m_visible = on; break;
            case "inventory": InventoryGui.m_visible = on; break;
            case "menu": Menu.m_visible = on; break;
            case "chat": Chat.instance.m_focus = on; break;
            case "textinput": TextInput.m_visible = on; break;
            case "console": Console.m_visible = on; break;
            case "store": StoreGui.m_visible = on; break;
            case "popup": UnifiedPopup.m_visible = on; break;
            case "focus": GameWorld.Focus(on); break;
            default: throw new FormatException();
        }
    }

    private static void Press(string[] a)
    {
        bool right = a.Length > 2 && a[a.Length - 1] == "right";
        string name = string.Join(" ", a.Skip(1).Take(a.Length - (right ? 2 : 1)));
        GameObject target = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Select(t => t.gameObject)
            .FirstOrDefault(g => g.name == name && g.activeInHierarchy && (right ? g.GetComponent<IPointerClickHandler>() != null : g.GetComponent<Toggle>() || g.GetComponent<Button>()));
        if (!target) { System.Console.WriteLine("nothing to press named " + name); return; }
        if (right)
            foreach (IPointerClickHandler handler in Object.FindObjectsByType<Component>(FindObjectsSortMode.None).Where(c => c.gameObject == target).OfType<IPointerClickHandler>())
                handler.OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Right });
        else if (target.GetComponent<Toggle>() is Toggle toggle && toggle) toggle.isOn = !toggle.isOn;
        else target.GetComponent<Button>().onClick.Invoke();
    }

    private static void Spawn(string kind, float x, float z, string tag)
    {
        GameObject gameObject = GameWorld.Spawn(kind, new Vector3(x, 0f, z), tag);
        uint id = gameObject.GetComponent<ZNetView>().GetZDO().m_uid.ID;
        spawned[id] = gameObject;
        System.Console.WriteLine("spawned " + kind + " " + id);
    }

    private static GameObject Spawned(string id)
        => spawned.TryGetValue(uint.Parse(id, CultureInfo.InvariantCulture), out GameObject gameObject) ? gameObject : throw new ArgumentException();

    private static void Api(string[] a)
    {
        if (a[1] == "ready") System.Console.WriteLine("ready: " + NavigationApi.IsReady);
        else if (a[1] == "route")
            foreach (Waypoint point in NavigationApi.GetRoute())
                System.Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} at {1} {2} {3}{4}", point.Name, point.X, point.Y, point.Z, point.Visited ? " (visited)" : ""));
        else if (a[1] == "append")
        {
            bool height = a[a.Length - 1] == "height";
            int end = a.Length - (height ? 1 : 0);
            var position = new Vector3(F(a[end - 3]), F(a[end - 2]), F(a[end - 1]));
            System.Console.WriteLine("appended: " + NavigationApi.TryAppend(string.Join(" ", a.Skip(2).Take(end - 5)), position, height));
        }
        else throw new FormatException();
    }

    private static void Cartur(string[] a)
    {
        if (!Chainloader.PluginInfos.TryGetValue(MapPinsId, out PluginInfo info) || info.Instance == null) { System.Console.WriteLine("the map-pins mod is not loaded (--mod " + MapPinsId + ")"); return; }
        if (!ColorUtility.TryParseHtmlString(a[a.Length - 1], out Color colour)) throw new FormatException();
        if (a[1] == "colour") PinStyles.SetColour(new Vector3(F(a[2]), 0f, F(a[3])), colour);
        else if (a[1] == "tint") PinStyles.SetTint(Enum.Parse<Minimap.PinType>(a[2], true), colour);
        else throw new FormatException();
    }

    private static void Show(string name)
    {
        IEnumerable<GameObject> roots = name == null
            ? PlayerLoop.Roots.Where(g => g.transform is RectTransform && g.activeInHierarchy)
            : Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Select(t => t.gameObject).Where(g => g.name == name && g.activeInHierarchy).Take(1);
        foreach (GameObject root in roots) Print(root.transform, 0);
    }

    private static void Print(Transform transform, int depth)
    {
        GameObject gameObject = transform.gameObject;
        if (!gameObject.activeSelf) return;
        string line = new string(' ', depth * 2) + gameObject.name;
        if (gameObject.GetComponent<TMP_Text>() is TMP_Text text && text) line += " \"" + text.text.Replace("\n", "\\n") + "\"";
        if (gameObject.GetComponent<Image>() is Image image && image && image.sprite) line += " sprite " + image.sprite.name;
        if (gameObject.GetComponent<Graphic>() is Graphic graphic && graphic)
        {
            Color c = graphic.color;
            line += " #" + string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(v => ((int)Math.Round(Mathf.Clamp01(v) * 255f)).ToString("X2")));
        }
        if (transform is RectTransform rect) line += " at " + rect.anchoredPosition + " size " + new Vector2(rect.rect.width, rect.rect.height);
        System.Console.WriteLine(line);
        for (int i = 0; i < transform.childCount; i++) Print(transform.GetChild(i), depth + 1);
    }
}
