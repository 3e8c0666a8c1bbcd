// Stand-in for the game's own classes that the plugin reads: the player, the network ids, time of day,
// the HUD and the screens that block input, keys and pointer, and the ships, carts and portals with
// their network objects. Plain holders of what the host sets; Player.Message prints what the
// top-left message would show.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public long m_playerID;
    public bool m_dead, m_teleporting, m_cutscene;
    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_cutscene;
    public long GetPlayerID() => m_playerID;
    /// <summary>
    /// Type, amount and icon are ignored here; the game shows the amount and icon beside the text
    /// in its HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => System.Console.WriteLine("[message] " + msg);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1 }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_worldUID;
    public long GetWorldUID() => m_worldUID;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayFraction = .5f;
    public float GetDayFraction() => m_dayFraction;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_visible = true;
    public bool IsVisible() => m_visible;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public static bool m_visible;
    public TMP_Text m_playerName;
    public static bool IsVisible() => m_visible;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focus;
    public bool HasFocus() => m_focus;
}

public static class Menu { public static bool m_visible; public static bool IsVisible() => m_visible; }
public static class StoreGui { public static bool m_visible; public static bool IsVisible() => m_visible; }
public static class TextInput { public static bool m_visible; public static bool IsVisible() => m_visible; }
public static class Console { public static bool m_visible; public static bool IsVisible() => m_visible; }
public static class UnifiedPopup { public static bool m_visible; public static bool WasVisibleThisFrame() => m_visible; }

public static class ZInput
{
    public static Vector3 pointerPosition;
    public static readonly System.Collections.Generic.HashSet<KeyCode> m_held = new System.Collections.Generic.HashSet<KeyCode>();
    public static bool GetKey(KeyCode key) => m_held.Contains(key);
}

public static class Utils
{
    public static Camera m_mainCamera;
    public static Camera GetMainCamera() => m_mainCamera;
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public class UITooltip : MonoBehaviour
{
    public string m_text = "";
}

public class Ship : MonoBehaviour
{
    /// <summary>
    /// An empty body here, as for Vagon and TeleportWorld; in the game, Awake sets the object's
    /// components up.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class Vagon : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class TeleportWorld : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    /// <summary>The portal's tag, held by its network object.</summary>
    public string GetText() => GetComponent<ZNetView>()?.GetZDO()?.m_text ?? "";
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
    public ZDOID m_uid;
    public string m_prefabName = "";
    public string m_text = "";

    /// <summary>A stable hash of the prefab's name (FNV-1a).</summary>
    public int GetPrefab()
    {
        uint hash = 2166136261;
        foreach (char c in m_prefabName) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public readonly struct ZDOID : System.IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public class ZDOMan
{
    public static ZDOMan instance = new ZDOMan();

    /// <summary>The session that creates network objects here, and the next id it gives.</summary>
    public readonly long m_sessionID = System.Random.Shared.NextInt64(1, long.MaxValue);
    private uint m_nextUid = 1;

    public ZDO CreateNewZDO(string prefabName)
        => new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++), m_prefabName = prefabName };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid) { }
}
