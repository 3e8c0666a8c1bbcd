/*
 * Adds seven extra pin types, numbered 40 to 46, to the game's minimap, with icons loaded from
 * embedded PNG files in two styles and kept in a shared static cache. A Harmony postfix on
 * Minimap.Start registers the types in the minimap's icon list and visibility array, then attaches
 * a picker rail beside the large map. A prefix on AddPin registers them again before any pin of
 * these types is created. Refresh swaps sprites on existing pins after a style change, and Release
 * destroys the cached sprites so that the next Icon call loads them again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CompassWaypointsClock
{
    internal static class ExtraMapPins
    {
        /// <summary>
        /// Pin type First + i goes with Names[i] and with cache column i, so the types run from 40
        /// to 46.
        /// </summary>
        internal const int First = 40;
        internal const int Count = 7;
        internal static readonly string[] Names = {"Ore", "Dungeon", "Rune", "Triangle", "Square", "Tree", "Pig"};
        /// <summary>
        /// Rows are style variants (0 crisp, 1 integrated) and columns are pin indexes. Icon fills
        /// each slot on first use, and Register uses both rows to recognise sprites that belong to
        /// this class.
        /// </summary>
        private static readonly Sprite[,] sprites = new Sprite[2, Count];
        internal static ConfigEntry<PinIconStyle> Style;
        /// <summary>
        /// Handles to private Minimap members. The visibility array is a bool[] indexed by the
        /// integer pin type.
        /// </summary>
        internal static readonly FieldInfo Visible = AccessTools.Field(typeof(Minimap), "m_visibleIconTypes");
        internal static readonly FieldInfo Selected = AccessTools.Field(typeof(Minimap), "m_selectedType");
        internal static readonly FieldInfo SelectionIcons = AccessTools.Field(typeof(Minimap), "m_selectedIcons");
        internal static readonly MethodInfo Select = AccessTools.Method(typeof(Minimap), "SelectIcon");

        internal static void Configure(ConfigFile config)
        {
            Style = config.Bind("MapPins", "IconStyle", PinIconStyle.Crisp, "Crisp: original 128px icons. Integrated: softer 64px icons closer to vanilla. Changes only this mod's seven icons on the map, picker and compass; saved pin types and positions stay the same. Restart the game after editing the config file externally.");
        }
        /// <summary>
        /// For example, 40 and 46 return true, while 39 and 47 return false.
        /// </summary>
        internal static bool Own(Minimap.PinType type)
        {
            return (int)type >= First && (int)type < First + Count;
        }
        internal static Sprite Icon(int index)
        {
            // If Configure has not run yet, Style is null and the crisp variant is used.
            int variant = Style != null && Style.Value == PinIconStyle.Integrated ? 1 : 0;
            // A Unity object destroyed by Release tests false here, so its artwork is loaded again
            // instead of returning a dead sprite.
            if (sprites[variant, index]) { return sprites[variant, index]; }
            // For variant 1 and index 0 the resource name is "CWC.Pins.integrated-ore.png"; for
            // variant 0 it is "CWC.Pins.ore.png".
            using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("CWC.Pins." + (variant == 1 ? "integrated-" : "") + Names[index].ToLowerInvariant() + ".png"))
            {
                if (stream == null) { throw new InvalidDataException("Missing pin artwork: " + Names[index]); }
                byte[] bytes = new byte[stream.Length];
                // Stream.Read may return fewer bytes than requested, so the loop keeps reading
                // until the buffer is full or a read returns 0.
                for (int total = 0, read; total < bytes.Length && (read = stream.Read(bytes, total, bytes.Length - total)) > 0;) { total += read; }
                // LoadImage replaces this 2x2 placeholder with the PNG's own size.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                MethodInfo load = typeof(ImageConversion).GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                // Passing false as the markNonReadable argument keeps the texture readable after
                // loading.
                if (!(bool)load.Invoke(null, new object[] {texture, bytes, false}))
                {
                    // The half-built texture is destroyed before throwing, so a failed load leaves
                    // nothing in the cache.
                    UnityEngine.Object.Destroy(texture);
                    throw new InvalidDataException("Invalid pin artwork");
                }
                texture.name = "CWC " + Names[index];
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                // The sprite covers the whole texture, pivots at its centre and uses 100 pixels
                // per unit.
                sprites[variant, index] = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100);
                sprites[variant, index].name = "CWC " + Names[index];
                return sprites[variant, index];
            }
        }
        /// <summary>
        /// Makes the minimap's visibility array at least First + Count long and gives each extra
        /// type an icon entry that holds the sprite for the current style.
        /// </summary>
        internal static void Register(Minimap map)
        {
            bool[] visible = (bool[])Visible.GetValue(map);
            if (visible == null || visible.Length < First + Count)
            {
                int oldLength = visible == null ? 0 : visible.Length;
                bool[] resized = new bool[First + Count];
                if (visible != null) { Array.Copy(visible, resized, oldLength); }
                // Only new slots are set visible. An old array of length 20 keeps its values, and
                // indexes 20 to 46 become true.
                for (int i = oldLength; i < resized.Length; i++) { resized[i] = true; }
                Visible.SetValue(map, resized);
            }
            for (int i = 0; i < Count; i++)
            {
                Minimap.PinType type = (Minimap.PinType)(First + i);
                Sprite icon = Icon(i);
                int index = map.m_icons.FindIndex(s => s.m_name == type);
                if (index < 0)
                {
                    map.m_icons.Add(new Minimap.SpriteData { m_name = type, m_icon = icon });
                    continue;
                }
                // If the entry already holds the current style's sprite, nothing needs to change.
                if (map.m_icons[index].m_icon == icon) { continue; }
                Sprite current = map.m_icons[index].m_icon;
                // An entry holding neither of this class's cached sprites for the slot is treated
                // as belonging to someone else.
                if (current != sprites[0, i] && current != sprites[1, i])
                {
                    throw new InvalidOperationException("Another mod uses CWC pin ID " + (First + i) + "; cannot register " + Names[i]);
                }
                // The entry is replaced with one holding the sprite for the current style.
                map.m_icons[index] = new Minimap.SpriteData { m_name = type, m_icon = icon };
            }
        }
        internal static void Refresh(Minimap map)
        {
            // Does nothing until Register has added entries to this map, so a style change before
            // Minimap.Start has no effect here.
            if (!map || map.m_icons == null || !map.m_icons.Exists(s => Own(s.m_name))) { return; }
            Register(map);
            foreach (Minimap.PinData pin in (List<Minimap.PinData>)AccessTools.Field(typeof(Minimap), "m_pins").GetValue(map))
            {
                if (!Own(pin.m_type)) { continue; }
                // For example, pin type 43 maps to index 3, "Triangle".
                pin.m_icon = Icon((int)pin.m_type - First);
                // Pins already drawn on the map also get their on-screen image swapped.
                if (pin.m_iconElement) { pin.m_iconElement.sprite = pin.m_icon; }
            }
            SavedPinStyle.RequestRefresh(map);
        }
        /// <summary>
        /// Clears both variants, so later Icon calls reload from resources.
        /// </summary>
        internal static void Release()
        {
            for (int variant = 0; variant < 2; variant++)
                for (int i = 0; i < Count; i++)
                {
                    if (!sprites[variant, i]) { continue; }
                    UnityEngine.Object.Destroy(sprites[variant, i].texture);
                    UnityEngine.Object.Destroy(sprites[variant, i]);
                    sprites[variant, i] = null;
                }
        }
        /// <summary>
        /// True only when the large map is open, the rail is active and the pointer lies inside it.
        /// Camera is null for an overlay canvas, as RectangleContainsScreenPoint expects.
        /// </summary>
        internal static bool PointerOver()
        {
            Minimap map = Minimap.instance;
            if (!map || map.m_mode != Minimap.MapMode.Large) { return false; }
            ExtraPinPicker picker = map.GetComponent<ExtraPinPicker>();
            return picker && picker.Panel && picker.Panel.gameObject.activeInHierarchy &&
                RectTransformUtility.RectangleContainsScreenPoint(picker.Panel, ZInput.pointerPosition, picker.Camera);
        }
    }

    [HarmonyPatch(typeof(Minimap), "Start")]
    internal static class ExtraPinStart
    {
        /// <summary>
        /// Orders this postfix after any patches registered under that Harmony id.
        /// </summary>
        [HarmonyAfter("com.modder.valheim.carturmappins")]
        private static void Postfix(Minimap __instance)
        {
            ExtraMapPins.Register(__instance);
            // The component check keeps a single picker per minimap if Start runs more than once.
            if (!__instance.GetComponent<ExtraPinPicker>()) { __instance.gameObject.AddComponent<ExtraPinPicker>().Build(__instance); }
        }
    }
    [HarmonyPatch(typeof(Minimap), "AddPin")]
    internal static class ExtraPinLoad
    {
        /// <summary>
        /// Before a pin of one of these types is created, for example when saved pins load, their
        /// icon entries and visibility slots are made to exist.
        /// </summary>
        private static void Prefix(Minimap __instance, Minimap.PinType type)
        {
            if (ExtraMapPins.Own(type)) { ExtraMapPins.Register(__instance); }
        }
    }
    /// <summary>
    /// A vertical rail of seven buttons on the large map. Left-click selects a type through
    /// SelectIcon, right-click toggles its visibility, and each frame the rail is repositioned and
    /// its look is synced.
    /// </summary>
    public sealed class ExtraPinPicker : MonoBehaviour
    {
        private readonly List<Image> highlights = new List<Image>();
        private readonly List<Image> icons = new List<Image>();
        internal RectTransform Panel;
        internal Camera Camera;
        private Minimap map;
        internal void Build(Minimap owner)
        {
            map = owner;
            // Without a large map root, Panel stays null, so Update returns early and PointerOver
            // returns false.
            if (!map.m_largeRoot) { return; }
            GameObject rail = new GameObject("CWC map pins", typeof(RectTransform), typeof(Image));
            Panel = rail.GetComponent<RectTransform>();
            Panel.SetParent(map.m_largeRoot.transform, false);
            // Anchored and pivoted at the parent's bottom-right corner; Position sets the offset
            // from that corner.
            Panel.anchorMin = Panel.anchorMax = Panel.pivot = new Vector2(1, 0);
            // Height 288 fits seven 36 px buttons spaced 40 px apart: the last button's bottom
            // edge is at -4 - 240 - 36 = -280, which leaves 8 px below it.
            Panel.sizeDelta = new Vector2(44, 288);
            rail.GetComponent<Image>().color = new Color(.08f, .07f, .05f, .85f);
            Canvas canvas = Panel.GetComponentInParent<Canvas>();
            Camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            for (int i = 0; i < ExtraMapPins.Count; i++)
            {
                // The loop variable is copied so that each click closure captures its own index.
                int index = i;
                GameObject button = new GameObject(ExtraMapPins.Names[i], typeof(RectTransform), typeof(Image), typeof(Button));
                RectTransform rect = button.GetComponent<RectTransform>();
                rect.SetParent(Panel, false);
                rect.anchorMin = rect.anchorMax = new Vector2(.5f, 1);
                rect.pivot = new Vector2(.5f, 1);
                rect.sizeDelta = new Vector2(36, 36);
                rect.anchoredPosition = new Vector2(0, -4 - i * 40);
                Image background = button.GetComponent<Image>();
                background.color = new Color(1, 1, 1, .04f);
                highlights.Add(background);

                // An invisible, zero-size image is stored in the minimap's selection-icon
                // dictionary under this type, so lookups of that dictionary by these types find an
                // entry.
                GameObject selected = new GameObject("Native selection", typeof(RectTransform), typeof(Image));
                Image selectedIcon = selected.GetComponent<Image>();
                selectedIcon.rectTransform.SetParent(rect, false);
                selectedIcon.rectTransform.sizeDelta = Vector2.zero;
                selectedIcon.color = Color.clear;
                selectedIcon.raycastTarget = false;
                ((Dictionary<Minimap.PinType, Image>)ExtraMapPins.SelectionIcons.GetValue(map))[(Minimap.PinType)(ExtraMapPins.First + i)] = selectedIcon;

                GameObject child = new GameObject("Icon", typeof(RectTransform), typeof(Image));
                Image image = child.GetComponent<Image>();
                image.rectTransform.SetParent(rect, false);
                image.rectTransform.sizeDelta = new Vector2(30, 30);
                image.sprite = ExtraMapPins.Icon(i);
                image.preserveAspect = true;
                image.raycastTarget = false;
                icons.Add(image);

                Button buttonComponent = button.GetComponent<Button>();
                buttonComponent.targetGraphic = background;
                // Calls the minimap's private SelectIcon with pin type First + index.
                buttonComponent.onClick.AddListener(() => ExtraMapPins.Select.Invoke(map, new object[] {(Minimap.PinType)(ExtraMapPins.First + index)}));
                UITooltip tooltip = button.AddComponent<UITooltip>();
                tooltip.m_text = ExtraMapPins.Names[i] + "\nLeft-click: select  |  Right-click: show/hide";
                ExtraPinRightClick toggle = button.AddComponent<ExtraPinRightClick>();
                toggle.Map = map;
                toggle.Type = (Minimap.PinType)(ExtraMapPins.First + i);
            }
            Position();
        }
        /// <summary>
        /// Works out the rail's right edge (x) and bottom (y) in the parent's local rect, then
        /// turns them into an offset from the bottom-right anchor.
        /// </summary>
        private void Position()
        {
            RectTransform root = Panel.parent as RectTransform;
            if (!root) { return; }
            // Keep the native Pin Type editor fully visible: place this mod's rail to its left.
            float x = root.rect.xMax - 12;
            // Fallback used when the native selection icons are absent: 12 px in from the right
            // edge and 80 px up from the bottom.
            float y = root.rect.yMin + 80;
            if (map.m_selectedIcon0)
            {
                // Starts 8 px left of the first native icon's container and aligns with its
                // bottom, then takes the leftmost and lowest values across the other icons.
                Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(root, map.m_selectedIcon0.transform.parent);
                x = bounds.min.x - 8;
                y = bounds.min.y;
                Image[] nativeIcons = new Image[] {map.m_selectedIcon1, map.m_selectedIcon2, map.m_selectedIcon3, map.m_selectedIcon4};
                foreach (Image icon in nativeIcons)
                {
                    if (!icon) { continue; }
                    bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(root, icon.transform.parent);
                    x = Mathf.Min(x, bounds.min.x - 8);
                    y = Mathf.Min(y, bounds.min.y);
                }
                Transform parent = map.m_selectedIcon0.transform.parent.parent;
                // The grandparent container, if it differs from root, can push the rail further
                // left.
                if (parent && parent != root) { x = Mathf.Min(x, RectTransformUtility.CalculateRelativeRectTransformBounds(root, parent).min.x - 8); }
            }
            float stackBottom = root.rect.yMin + 8;
            Bounds publicBounds = default(Bounds);
            bool alongsidePublic = map.m_publicPosition && map.m_publicPosition.gameObject.activeInHierarchy;
            if (alongsidePublic)
            {
                Transform parent = map.m_publicPosition.transform.parent;
                publicBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(root,
                    parent && parent != root ? parent : map.m_publicPosition.transform);
                // If the public-position toggle is showing, the rail must start 8 px above its
                // container.
                stackBottom = Mathf.Max(stackBottom, publicBounds.max.y + 8);
            }
            // maxY keeps the top of the rail 8 px below the parent's top. The outer Max stops maxY
            // from dropping below the floor when the parent is shorter than the rail.
            float maxY = Mathf.Max(root.rect.yMin + 8, root.rect.yMax - Panel.rect.height - 8);
            // For example, with yMin -540, yMax 540 and a rail height of 288, maxY is 244 and y is
            // clamped to the range -532 to 244.
            y = Mathf.Clamp(Mathf.Max(y, stackBottom), root.rect.yMin + 8, maxY);
            // When clamping left y below the public toggle and the rail overlaps it horizontally,
            // the rail moves 8 px left of the toggle instead.
            if (alongsidePublic && y < stackBottom && x > publicBounds.min.x)
            {
                if (x - Panel.rect.width < publicBounds.max.x) { x = publicBounds.min.x - 8; }
            }
            RectTransform picker = map.m_largeRoot.transform.Find("CarturIconPicker") as RectTransform;
            if (picker && picker.gameObject.activeInHierarchy)
            {
                Bounds pickerBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(root, picker);
                // Overlap test on both axes against the other picker's bounds. On overlap the rail
                // moves 8 px to its left.
                if (y < pickerBounds.max.y && y + Panel.rect.height > pickerBounds.min.y && x > pickerBounds.min.x && x - Panel.rect.width < pickerBounds.max.x)
                {
                    x = pickerBounds.min.x - 8;
                }
            }
            // x minus xMax is zero or negative, because the anchor sits at the right edge.
            Panel.anchoredPosition = new Vector2(x - root.rect.xMax, y - root.rect.yMin);
        }
        /// <summary>
        /// Every frame while the rail is active, it is repositioned, the selected type is
        /// highlighted, hidden types are dimmed to 25% alpha and sprites are reassigned so a style
        /// change shows at once.
        /// </summary>
        private void Update()
        {
            if (!map || !Panel || !Panel.gameObject.activeInHierarchy) { return; }
            Position();
            Minimap.PinType selected = (Minimap.PinType)ExtraMapPins.Selected.GetValue(map);
            bool[] visible = (bool[])ExtraMapPins.Visible.GetValue(map);
            for (int i = 0; i < highlights.Count; i++)
            {
                highlights[i].color = (int)selected == ExtraMapPins.First + i ? new Color(.8f, .6f, .25f, .65f) : new Color(1, 1, 1, .04f);
                // Indexes up to First + Count - 1, which relies on the array length that Register
                // ensures.
                icons[i].color = visible[ExtraMapPins.First + i] ? Color.white : new Color(1, 1, 1, .25f);
                icons[i].sprite = ExtraMapPins.Icon(i);
            }
        }
        private void OnDestroy()
        {
            // Panel is parented under the map's large root rather than this object, so it is
            // destroyed explicitly.
            if (Panel) { UnityEngine.Object.Destroy(Panel.gameObject); }
        }
    }
    /// <summary>
    /// Handles right-clicks only; left-clicks are left to the Button component.
    /// </summary>
    public sealed class ExtraPinRightClick : MonoBehaviour, IPointerClickHandler
    {
        internal Minimap Map;
        internal Minimap.PinType Type;
        public void OnPointerClick(PointerEventData data)
        {
            if (data.button != PointerEventData.InputButton.Right || !Map) { return; }
            bool[] visible = (bool[])ExtraMapPins.Visible.GetValue(Map);
            // Flips the flag in place in the array the minimap holds, then asks for a style
            // refresh.
            visible[(int)Type] = !visible[(int)Type];
            SavedPinStyle.RequestRefresh(Map);
        }
    }
}
