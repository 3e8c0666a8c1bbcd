// Stand-in for the game's map: its modes, map images, pin list, pin-type selectors and the handlers
// that the plugin patches. The world maps linearly onto the map images, so the map's pointer, its pin
// radius and the plugin's projection agree.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public enum PinType
    {
        Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea,
        Location1, Location2, Location3, Location4
    }

    public class SpriteData { public PinType m_name; public Sprite m_icon; }

    public class PinNameData { public GameObject PinNameGameObject; public TMP_Text PinNameText; }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save, m_checked;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public GameObject m_largeRoot, m_smallRoot;
    public RawImage m_mapImageLarge, m_mapImageSmall;
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;
    public Image m_selectedIcon0, m_selectedIcon1, m_selectedIcon2, m_selectedIcon3, m_selectedIcon4;
    public Toggle m_publicPosition;
    public List<SpriteData> m_icons = new List<SpriteData>();
    private readonly List<PinData> m_pins = new List<PinData>();
    private bool[] m_visibleIconTypes;
    private PinType m_selectedType;
    private Dictionary<PinType, Image> m_selectedIcons = new Dictionary<PinType, Image>();
#pragma warning disable CS0414 // set again by the plugin, through reflection, when pins need restyling
    private bool m_pinUpdateRequired;
#pragma warning restore CS0414

    /// <summary>Screen pixels around the pointer within which a pin counts as under it.</summary>
    private const float PinPixels = 16f;

    private void Awake()
    {
        instance = this;
        // Every pin type starts visible and gets a blank 32-pixel sprite named after the type; the
        // game's icons are art assigned to the map object.
        int types = (int)PinType.Location4 + 1;
        m_visibleIconTypes = new bool[types];
        for (int i = 0; i < types; i++)
        {
            m_visibleIconTypes[i] = true;
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = ((PinType)i).ToString() };
            m_icons.Add(new SpriteData { m_name = (PinType)i, m_icon = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(.5f, .5f), 100f) });
        }
    }

    /// <summary>Called by the world once its selector images are in place.</summary>
    public void Selectors(params Image[] selected)
    {
        m_selectedIcon0 = selected[0]; m_selectedIcon1 = selected[1]; m_selectedIcon2 = selected[2]; m_selectedIcon3 = selected[3]; m_selectedIcon4 = selected[4];
        PinType[] types = { PinType.Icon0, PinType.Icon1, PinType.Icon2, PinType.Icon3, PinType.Icon4 };
        for (int i = 0; i < types.Length; i++) m_selectedIcons[types[i]] = selected[i];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    /// <summary>
    /// Here Update only switches the two roots and places the pins; the game's Update also handles
    /// map input and zoom.
    /// </summary>
    private void Update()
    {
        m_largeRoot.SetActive(m_mode == MapMode.Large);
        m_smallRoot.SetActive(m_mode == MapMode.Small);
        UpdatePins();
    }

    private float MetresPerPixel => m_mapImageLarge.uvRect.width * m_textureSize * m_pixelSize / m_mapImageLarge.rectTransform.rect.width;

    private float PinInteractRadius => PinPixels * MetresPerPixel;

    /// <summary>The screen point of the large map image's bottom-left corner.</summary>
    private Vector3 ImageCorner
    {
        get
        {
            Rect rect = m_mapImageLarge.rectTransform.rect;
            return m_mapImageLarge.rectTransform.TransformPoint(new Vector3(rect.xMin, rect.yMin, 0f));
        }
    }

    /// <summary>The world point under a screen point of the large map.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector3 ScreenToWorldPoint(Vector3 screen)
    {
        Rect uv = m_mapImageLarge.uvRect, rect = m_mapImageLarge.rectTransform.rect;
        Vector3 corner = ImageCorner;
        float u = uv.xMin + (screen.x - corner.x) / rect.width * uv.width, v = uv.yMin + (screen.y - corner.y) / rect.height * uv.height;
        return new Vector3((u * m_textureSize - m_textureSize / 2f) * m_pixelSize, 0f, (v * m_textureSize - m_textureSize / 2f) * m_pixelSize);
    }

    /// <summary>The screen point of a world point on the large map: the host's pointer.</summary>
    public Vector3 WorldToScreenPoint(Vector3 world)
    {
        Rect uv = m_mapImageLarge.uvRect, rect = m_mapImageLarge.rectTransform.rect;
        Vector3 corner = ImageCorner;
        float u = (world.x / m_pixelSize + m_textureSize / 2f) / m_textureSize, v = (world.z / m_pixelSize + m_textureSize / 2f) / m_textureSize;
        return new Vector3(corner.x + (u - uv.xMin) / uv.width * rect.width, corner.y + (v - uv.yMin) / uv.height * rect.height, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_name = name ?? "", m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_icon = m_icons.Find(s => s.m_name == type)?.m_icon };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin.m_uiElement) Destroy(pin.m_uiElement.gameObject);
        m_pins.Remove(pin);
    }

    /// <summary>Each pin of a visible type gets a UI element on the large map; pins of hidden types lose theirs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePins()
    {
        m_pinUpdateRequired = false;
        Vector3 corner = ImageCorner;
        foreach (PinData pin in m_pins)
        {
            int type = (int)pin.m_type;
            if (type >= m_visibleIconTypes.Length || !m_visibleIconTypes[type])
            {
                if (pin.m_uiElement) Destroy(pin.m_uiElement.gameObject);
                pin.m_uiElement = null; pin.m_iconElement = null; pin.m_NamePinData = null;
                continue;
            }
            if (!pin.m_uiElement)
            {
                // Pin markers are built here from plain objects with an image and an optional name
                // label; the game instantiates its pin prefabs instead.
                var element = new GameObject("Pin " + pin.m_type, typeof(RectTransform), typeof(Image));
                pin.m_uiElement = element.GetComponent<RectTransform>();
                pin.m_uiElement.SetParent(m_mapImageLarge.transform, false);
                pin.m_uiElement.anchorMin = pin.m_uiElement.anchorMax = Vector2.zero;
                pin.m_uiElement.sizeDelta = new Vector2(32f, 32f);
                pin.m_iconElement = element.GetComponent<Image>();
                if (pin.m_name.Length > 0)
                {
                    var label = new GameObject("Name", typeof(RectTransform), typeof(TextMeshProUGUI));
                    label.transform.SetParent(element.transform, false);
                    ((RectTransform)label.transform).anchoredPosition = new Vector2(0f, -24f);
                    pin.m_NamePinData = new PinNameData { PinNameGameObject = label, PinNameText = label.GetComponent<TextMeshProUGUI>() };
                    pin.m_NamePinData.PinNameText.text = pin.m_name;
                }
            }
            pin.m_uiElement.gameObject.SetActive(true);
            pin.m_uiElement.anchoredPosition = WorldToScreenPoint(pin.m_pos) - corner;
            pin.m_iconElement.sprite = pin.m_icon;
            pin.m_iconElement.color = pin.m_checked ? new Color(1f, 1f, 1f, .5f) : Color.white;
            if (pin.m_NamePinData != null) { pin.m_NamePinData.PinNameGameObject.SetActive(true); pin.m_NamePinData.PinNameText.color = Color.white; }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PinData GetClosestPin(Vector3 pos, float radius)
    {
        PinData best = null;
        float distance = radius;
        foreach (PinData pin in m_pins)
        {
            float d = new Vector2(pin.m_pos.x - pos.x, pin.m_pos.z - pos.z).magnitude;
            if (d < distance) { distance = d; best = pin; }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectIcon(PinType type)
    {
        m_selectedType = type;
        foreach (var pair in m_selectedIcons) pair.Value.enabled = pair.Key == type;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapDblClick() => AddPin(ScreenToWorldPoint(ZInput.pointerPosition), m_selectedType, "", true, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        PinData pin = GetClosestPin(ScreenToWorldPoint(ZInput.pointerPosition), PinInteractRadius);
        if (pin != null) pin.m_checked = !pin.m_checked;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePinUnderPointer()
    {
        PinData pin = GetClosestPin(ScreenToWorldPoint(ZInput.pointerPosition), PinInteractRadius);
        if (pin != null) RemovePin(pin);
    }
}
