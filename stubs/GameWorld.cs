// Stand-in for the game's world scene: the one way, for the host and the tests alike, to build the
// objects the game has while a character plays in a world, and to take them down again.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class GameWorld
{
    private static readonly List<GameObject> built = new List<GameObject>();
    private static GameObject textField;

    /// <summary>The game enters a world as a character: the player at 0 0 0, the camera, the map, time of day, the HUD and the GUI canvas.</summary>
    public static void Enter(long world, long character)
    {
        Leave();
        GameObject gui = Root("GUI", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        EventSystem.current = Root("EventSystem", typeof(EventSystem)).GetComponent<EventSystem>();
        textField = Child("Text field", gui.transform, new Vector2(.5f, .5f), Vector2.zero, new Vector2(300f, 30f), typeof(TMP_InputField));
        ZNet.instance = Root("ZNet", typeof(ZNet)).GetComponent<ZNet>();
        ZNet.instance.m_worldUID = world;
        Player.m_localPlayer = Root("Player", typeof(Player)).GetComponent<Player>();
        Player.m_localPlayer.m_playerID = character;
        Utils.m_mainCamera = Root("Main Camera", typeof(Camera)).GetComponent<Camera>();
        EnvMan.instance = Root("EnvMan", typeof(EnvMan)).GetComponent<EnvMan>();
        Hud.instance = Root("Hud", typeof(Hud)).GetComponent<Hud>();
        Chat.instance = Root("Chat", typeof(Chat)).GetComponent<Chat>();
        InventoryGui.instance = Root("InventoryGui", typeof(InventoryGui)).GetComponent<InventoryGui>();
        InventoryGui.instance.m_playerName = Child("Player name", gui.transform, new Vector2(.5f, .5f), Vector2.zero, Vector2.zero, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        InventoryGui.instance.m_playerName.font = new TMP_FontAsset { name = "Game font" };
        InventoryGui.instance.m_playerName.gameObject.SetActive(false);

        GameObject minimap = Child("Minimap", gui.transform, Vector2.zero, Vector2.zero, Vector2.zero);
        Stretch(minimap);
        GameObject large = Child("large", minimap.transform, Vector2.zero, Vector2.zero, Vector2.zero);
        Stretch(large);
        RawImage largeImage = Child("map_large", large.transform, Vector2.zero, Vector2.zero, Vector2.zero, typeof(RawImage)).GetComponent<RawImage>();
        Stretch(largeImage.gameObject);
        // One screen pixel of the large map is one metre, with the world's origin at the centre.
        float width = RectTransform.ScreenWidth / (2048f * 12f), height = RectTransform.ScreenHeight / (2048f * 12f);
        largeImage.uvRect = new Rect(.5f - width / 2f, .5f - height / 2f, width, height);
        GameObject selectors = Child("PinTypes", large.transform, new Vector2(1f, 0f), new Vector2(-140f, 90f), new Vector2(228f, 52f));
        var selected = new Image[5];
        for (int i = 0; i < 5; i++)
        {
            GameObject icon = Child("Icon" + i, selectors.transform, new Vector2(0f, .5f), new Vector2(26f + i * 44f, 0f), new Vector2(40f, 40f), typeof(Image));
            selected[i] = Child("Selected", icon.transform, new Vector2(.5f, .5f), Vector2.zero, new Vector2(40f, 40f), typeof(Image)).GetComponent<Image>();
        }
        Toggle publicPosition = Child("PublicPosition", large.transform, new Vector2(1f, 0f), new Vector2(-140f, 40f), new Vector2(228f, 30f), typeof(Image), typeof(Toggle)).GetComponent<Toggle>();
        GameObject small = Child("small", minimap.transform, Vector2.zero, Vector2.zero, Vector2.zero);
        Stretch(small);
        RawImage smallImage = Child("map_small", small.transform, new Vector2(1f, 1f), new Vector2(-148f, -148f), new Vector2(256f, 256f), typeof(RawImage)).GetComponent<RawImage>();
        smallImage.uvRect = new Rect(.5f - 256f / 24576f, .5f - 256f / 24576f, 512f / 24576f, 512f / 24576f);
        Minimap map = minimap.AddComponent<Minimap>();
        map.m_largeRoot = large; map.m_smallRoot = small;
        map.m_mapImageLarge = largeImage; map.m_mapImageSmall = smallImage;
        map.m_publicPosition = publicPosition;
        map.Selectors(selected);
        large.SetActive(false);
    }

    /// <summary>The world is taken down: every object it built goes, and the game's flags are cleared.</summary>
    public static void Leave()
    {
        foreach (GameObject gameObject in built) Object.Destroy(gameObject);
        built.Clear();
        Player.m_localPlayer = null; ZNet.instance = null; EnvMan.instance = null; Hud.instance = null; Chat.instance = null;
        InventoryGui.instance = null; Minimap.instance = null; Utils.m_mainCamera = null; EventSystem.current = null;
        InventoryGui.m_visible = Menu.m_visible = StoreGui.m_visible = TextInput.m_visible = Console.m_visible = UnifiedPopup.m_visible = false;
        ZInput.m_held.Clear();
    }

    /// <summary>
    /// A ship (VikingShip, Karve, Raft, Drakkar), a Cart or a Portal (tag: its text) spawns with a new
    /// network object: its view first, then its own component, whose Awake the game runs.
    /// </summary>
    public static GameObject Spawn(string kind, Vector3 position, string tag = "")
    {
        System.Type type = kind is "VikingShip" or "Karve" or "Raft" or "Drakkar" ? typeof(Ship) : kind == "Cart" ? typeof(Vagon)
            : kind == "Portal" ? typeof(TeleportWorld) : throw new System.FormatException("unknown kind " + kind);
        GameObject gameObject = Root(kind + "(Clone)");
        gameObject.transform.position = position;
        ZNetView view = gameObject.AddComponent<ZNetView>();
        view.m_zdo = ZDOMan.instance.CreateNewZDO(kind);
        view.m_zdo.m_text = tag;
        gameObject.AddComponent(type);
        return gameObject;
    }

    /// <summary>The game destroys a spawned object's network object, then the object.</summary>
    public static void Despawn(GameObject gameObject)
    {
        ZDOMan.instance.HandleDestroyedZDO(gameObject.GetComponent<ZNetView>().GetZDO().m_uid);
        Object.Destroy(gameObject);
    }

    /// <summary>A text field takes or loses the keyboard focus.</summary>
    public static void Focus(bool on)
    {
        if (EventSystem.current) EventSystem.current.currentSelectedGameObject = on ? textField : null;
    }

    private static GameObject Root(string name, params System.Type[] components)
    {
        var gameObject = new GameObject(name, components);
        built.Add(gameObject);
        return gameObject;
    }

    private static GameObject Child(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2 size, params System.Type[] components)
    {
        var types = new List<System.Type> { typeof(RectTransform) };
        types.AddRange(components);
        var gameObject = new GameObject(name, types.ToArray());
        var rect = (RectTransform)gameObject.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = anchor;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return gameObject;
    }

    private static void Stretch(GameObject gameObject)
    {
        var rect = (RectTransform)gameObject.transform;
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }
}
