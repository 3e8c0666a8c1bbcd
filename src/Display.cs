/*
 * Builds and drives a screen-space overlay with a compass strip, a clock and controls laid over
 * the fullscreen map. Tick is the per-frame entry point: it builds the UI lazily, hides it when
 * there is no living local player or no visible HUD or large map, then applies layout, visibility
 * and colours, syncs the map controls with config, and places the compass labels and the
 * active-waypoint diamond. Nearby markers from tracked objects, inactive waypoints and native
 * minimap pins are rescanned at most every 0.25 s into a distance-sorted list of up to 16, which
 * the 16 pooled images then draw each frame. Reset destroys everything so the next Tick rebuilds
 * it; Invalidate forces an early rescan.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CompassWaypointsClock
{
    internal sealed class Display
    {
        private readonly Plugin plugin;
        /// <summary>
        /// Canvas that holds everything; while it is null, Tick calls Build again, so destroying it
        /// in Reset triggers a full rebuild.
        /// </summary>
        private GameObject root;
        private GameObject compass;
        private GameObject clock;
        /// <summary>
        /// Container for compass and clock, moved and scaled each Tick from the TopOffset and
        /// HudScale settings.
        /// </summary>
        private RectTransform hud;
        /// <summary>
        /// Sixteen labels, one every 22.5°, with the eight cardinal and intercardinal letters on
        /// even indices and dots on odd ones.
        /// </summary>
        private readonly List<TextMeshProUGUI> bearings = new List<TextMeshProUGUI>();
        /// <summary>
        /// Pool of 16 images reused every frame; entry i shows nearby[i] or is hidden when the list
        /// is shorter.
        /// </summary>
        private readonly List<Image> mapMarkers = new List<Image>();
        /// <summary>
        /// Nearby marker candidates sorted by horizontal distance, nearest first, capped at 16 by
        /// Consider and rebuilt on each pin scan.
        /// </summary>
        private readonly List<CompassTarget> nearby = new List<CompassTarget>();
        /// <summary>
        /// Full-stretch holder for the map controls; it can live under the minimap image rather
        /// than under root, so Hide and Reset handle it separately.
        /// </summary>
        private RectTransform mapUi;
        private Toggle removeToggle;
        private GameObject removeCheck;
        private GameObject filterButton;
        private GameObject filterPanel;
        private TextMeshProUGUI mapHint;
        private Image nextDiamond;
        /// <summary>
        /// Extra line shown under the map hint until statusUntil passes; set through SetStatus.
        /// </summary>
        private string mapStatus;
        private float statusUntil;
        private bool filtersOpen;
        /// <summary>
        /// Reflection handle on the minimap's pin list; the pin scan checks it for null and skips
        /// native pins when the field is not found.
        /// </summary>
        private static readonly FieldInfo MapPins =
            AccessTools.Field(typeof(Minimap), "m_pins");
        /// <summary>
        /// Filled in the order kind, then channel (map, compass), so index k maps to kind k / 2 and
        /// channel k % 2 in UpdateFilters.
        /// </summary>
        private readonly List<Toggle> filterToggles = new List<Toggle>();
        private readonly List<GameObject> filterChecks = new List<GameObject>();
        private TMP_FontAsset font;
        private TextMeshProUGUI time, target, heading, destination;
        /// <summary>
        /// Last heading written to the label; -1 matches no real heading, so the first frame after
        /// a build always writes the text.
        /// </summary>
        private int previousHeading = -1;
        /// <summary>
        /// Timers in unscaled time: nextText limits text refreshes to about 10 per second and
        /// nextPinScan limits pin scans to 4 per second.
        /// </summary>
        private float nextText, nextPinScan;
        private Color compassColour = HudStyle.DefaultColour;
        /// <summary>
        /// Last config strings that were parsed; null forces ApplyColours to parse and apply both
        /// colours on the next call.
        /// </summary>
        private string appliedCompassColour, appliedClockColour;

        internal Display(Plugin owner)
        {
            plugin = owner;
        }

        /// <summary>
        /// Zero is never later than the current unscaled time, so the next UpdateMapMarkers call
        /// rescans instead of waiting out the 0.25 s interval.
        /// </summary>
        internal void Invalidate()
        {
            nextPinScan = 0f;
        }

        /// <summary>
        /// Creates a child RectTransform with both anchors at one point and a centred pivot, so
        /// position is an offset from that anchor and size is absolute.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 position, Vector2 size)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform));
            RectTransform rect = gameObject.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = new Vector2(.5f, .5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        /// <summary>
        /// Creates a centred, single-line, non-interactive label in the warm default colour that
        /// cuts off long text with an ellipsis; it is configured while inactive and switched on at
        /// the end.
        /// </summary>
        private TextMeshProUGUI Text(string name, Transform parent, Vector2 position, Vector2 size, string value, float fontSize)
        {
            RectTransform rect = Rect(name, parent, new Vector2(.5f, .5f), position, size);
            rect.gameObject.SetActive(false);
            TextMeshProUGUI text = rect.gameObject.AddComponent<TextMeshProUGUI>();
            text.font = font;
            text.fontSize = fontSize;
            text.text = value;
            text.richText = false;
            text.raycastTarget = false;
            text.alignment = TextAlignmentOptions.Center;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.color = new Color(.92f, .85f, .68f);
            rect.gameObject.SetActive(true);
            return text;
        }

        /// <summary>
        /// Returns false without creating anything when no font is found, which leaves root null so
        /// Tick tries again next frame. On success it clears the pooled lists and cached values,
        /// then builds the canvas, compass, clock and map controls.
        /// </summary>
        private bool Build()
        {
            // Borrows the font of the inventory's player-name label when it exists, otherwise
            // TextMeshPro's default font asset.
            font = InventoryGui.instance && InventoryGui.instance.m_playerName ? InventoryGui.instance.m_playerName.font : TMP_Settings.defaultFontAsset;
            if (!font) return false;
            bearings.Clear();
            mapMarkers.Clear();
            previousHeading = -1;
            appliedCompassColour = appliedClockColour = null;
            root = new GameObject("Compass Waypoints and Clock", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 75;
            CanvasScaler scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales against a 1920x1080 layout, weighting width and height equally, so pixel
            // sizes below are in that reference space.
            scaler.referenceResolution = new Vector2(1920f, 1080f); scaler.matchWidthOrHeight = .5f;
            hud = Rect("HUD", root.transform, new Vector2(.5f, 1f), Vector2.zero, new Vector2(620f, 110f));
            compass = Rect("Compass", hud, new Vector2(.5f, .5f), Vector2.zero, new Vector2(600f, 60f)).gameObject;
            heading = Text("Heading", compass.transform, new Vector2(0f, 20f), new Vector2(90f, 24f), "", 15f);
            // Bearing i sits at i × 22.5°; for example, i = 4 gets label index 2, "E", at 90°, and
            // i = 5 is a smaller dot at 112.5°.
            for (int i = 0; i < 16; ++i) bearings.Add(Text($"Bearing{i}", compass.transform, Vector2.zero, new Vector2(52f, 24f), i % 2 == 0 ? new[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" }[i / 2] : "·", i % 2 == 0 ? 18 : 14));
            target = Text("Destination", compass.transform, new Vector2(0f, -29f), new Vector2(590f, 24f), "", 16f);
            destination = Text("Waypoint bearing", compass.transform, new Vector2(0f, -13f), new Vector2(30f, 20f), "◆", 14f);
            // Image diamond for the active waypoint; it shares its position with the destination
            // text, which carries the off-strip arrows.
            RectTransform nextDiamondRect = Rect("Next waypoint diamond", compass.transform, new Vector2(.5f, .5f), Vector2.zero, new Vector2(20f, 20f));
            nextDiamond = nextDiamondRect.gameObject.AddComponent<Image>();
            nextDiamond.raycastTarget = false; nextDiamond.sprite = MarkerSprites.Get(MarkerKind.Waypoints);
            nextDiamond.gameObject.SetActive(false);
            for (int i = 0; i < 16; ++i)
            {
                RectTransform markerRect = Rect("Map pin " + i, compass.transform, new Vector2(.5f, .5f), Vector2.zero, new Vector2(18f, 18f));
                Image marker = markerRect.gameObject.AddComponent<Image>();
                marker.raycastTarget = false; marker.preserveAspect = true; marker.color = new Color(1f, 1f, 1f, .65f); marker.gameObject.SetActive(false);
                mapMarkers.Add(marker);
            }
            clock = Rect("Clock", hud, new Vector2(.5f, .5f), new Vector2(0f, -58f), new Vector2(300f, 28f)).gameObject;
            time = Text("Time", clock.transform, Vector2.zero, new Vector2(300f, 28f), "", 20f);
            // Wrapper is repeatedly attached to and hidden with the fullscreen map.
            mapUi = Rect("CWC map controls", root.transform, Vector2.zero, Vector2.zero, Vector2.zero);
            // Stretches to fill root until UpdateFilters stretches it over the large map image
            // instead.
            mapUi.anchorMax = Vector2.one; mapUi.offsetMin = mapUi.offsetMax = Vector2.zero;
            RectTransform removeRect = Rect("Remove visited waypoints", mapUi, new Vector2(0f, 1f), new Vector2(165f, -36f), new Vector2(290f, 36f));
            removeRect.gameObject.AddComponent<Image>().color = new Color(.055f, .07f, .065f, .9f);
            removeToggle = removeRect.gameObject.AddComponent<Toggle>(); removeToggle.toggleTransition = Toggle.ToggleTransition.None;
            RectTransform boxRect = Rect("Checkbox", removeRect, new Vector2(.5f, .5f), new Vector2(-124f, 0f), new Vector2(20f, 20f));
            Image box = boxRect.gameObject.AddComponent<Image>(); box.color = new Color(.3f, .34f, .3f); box.raycastTarget = false;
            RectTransform mark = Rect("Check", boxRect, new Vector2(.5f, .5f), Vector2.zero, new Vector2(10f, 10f));
            Image check = mark.gameObject.AddComponent<Image>(); check.color = HudStyle.DefaultColour; check.raycastTarget = false;
            removeToggle.targetGraphic = box; removeCheck = check.gameObject;
            Text("Label", removeRect, new Vector2(12f, 0f), new Vector2(245f, 30f), "Remove visited waypoints", 17f);
            // Starts from the config value without raising onValueChanged, so building the UI does
            // not write the setting back or show a notice.
            removeToggle.SetIsOnWithoutNotify(plugin.AutoRemoveVisited.Value);
            removeCheck.SetActive(plugin.AutoRemoveVisited.Value);
            // Runs only on user clicks, because every programmatic update uses
            // SetIsOnWithoutNotify; it mirrors the tick mark, saves the config and reports the new
            // state.
            removeToggle.onValueChanged.AddListener(value =>
            {
                removeCheck.SetActive(value);
                plugin.AutoRemoveVisited.Value = value;
                plugin.Notice(value ? "Visited waypoints will be removed" : "Visited waypoints will stay on the map");
            });
            removeRect.gameObject.SetActive(false);
            mapHint = Text("Waypoint controls", mapUi, Vector2.zero, new Vector2(1150f, 64f), "Ctrl + double-left-click: add waypoint   |   Ctrl + right-click: remove waypoint", 18f);
            // Strip along the bottom edge of the map area, inset 24 px on the left and 180 px on
            // the right, 70 px tall and starting 100 px up.
            RectTransform panel = Rect("Waypoint hint panel", mapUi, Vector2.zero, Vector2.zero, Vector2.zero);
            panel.anchorMin = new Vector2(0f, 0f);
            panel.anchorMax = new Vector2(1f, 0f);
            panel.pivot = new Vector2(.5f, 0f);
            panel.offsetMin = new Vector2(24f, 100f);
            panel.offsetMax = new Vector2(-180f, 170f);
            Image background = panel.gameObject.AddComponent<Image>();
            background.color = new Color(.04f, .05f, .04f, .85f); background.raycastTarget = false;
            // Re-parented into the panel and stretched with a 12 by 6 px margin, auto-sizing
            // between 12 and 18 pt with wrapping so long hint and status text fits.
            mapHint.rectTransform.SetParent(panel, false);
            mapHint.rectTransform.anchorMin = Vector2.zero;
            mapHint.rectTransform.anchorMax = Vector2.one;
            mapHint.rectTransform.offsetMin = new Vector2(12f, 6f);
            mapHint.rectTransform.offsetMax = new Vector2(-12f, -6f);
            mapHint.enableAutoSizing = true;
            mapHint.fontSizeMin = 12f;
            mapHint.fontSizeMax = 18f;
            mapHint.textWrappingMode = TextWrappingModes.Normal;
            mapHint.gameObject.SetActive(false);
            BuildFilters();
            return true;
        }

        /// <summary>
        /// Builds the filter button, which flips filtersOpen, and a panel with one row per
        /// MarkerKind holding a map checkbox and a compass checkbox. Both start hidden;
        /// UpdateFilters shows them while the map is open.
        /// </summary>
        private void BuildFilters()
        {
            filterToggles.Clear(); filterChecks.Clear();
            RectTransform button = Rect("Marker filters", mapUi, new Vector2(0f, 1f), new Vector2(165f, -79f), new Vector2(290f, 34f));
            filterButton = button.gameObject;
            Image background = filterButton.AddComponent<Image>();
            background.color = new Color(.055f, .07f, .065f, .94f);
            Button toggle = filterButton.AddComponent<Button>();
            toggle.targetGraphic = background;
            toggle.onClick.AddListener(() => filtersOpen = !filtersOpen);
            Text("Label", button, Vector2.zero, new Vector2(270f, 30f), "Marker filters", 17f);

            RectTransform panel = Rect("Marker filter choices", mapUi, new Vector2(0f, 1f), new Vector2(165f, -349f), new Vector2(290f, 496f));
            filterPanel = panel.gameObject;
            Image panelBackground = filterPanel.AddComponent<Image>();
            panelBackground.color = new Color(.055f, .07f, .065f, .96f);
            Text("Map heading", panel, new Vector2(25f, 225f), new Vector2(65f, 24f), "Map", 15f);
            Text("Compass heading", panel, new Vector2(100f, 225f), new Vector2(85f, 24f), "Compass", 15f);
            // Rows step down 34 px from y = 187, so kind 0 sits at 187, kind 1 at 153, and so on;
            // each index is cast straight to MarkerKind.
            for (int k = 0; k < Enum.GetValues(typeof(MarkerKind)).Length; ++k)
            {
                MarkerKind kind = (MarkerKind)k;
                float y = 187f - k * 34f;
                Text("Category", panel, new Vector2(-66f, y), new Vector2(126f, 26f), kind == MarkerKind.SavedPins ? "Saved pins" : kind == MarkerKind.OtherPins ? "Other icons" : kind.ToString(), 16f);
                for (int channel = 0; channel < 2; ++channel)
                {
                    // The checkbox columns sit at x = 25 (map) and x = 100 (compass), matching the
                    // two column headings above.
                    ConfigEntry<bool> setting = channel == 0 ? plugin.Markers[kind].Map : plugin.Markers[kind].Compass;
                    RectTransform boxRect = Rect(kind + " " + (channel == 0 ? "map" : "compass"), panel, new Vector2(.5f, .5f), new Vector2(channel == 0 ? 25f : 100f, y), new Vector2(26f, 26f));
                    Image box = boxRect.gameObject.AddComponent<Image>(); box.color = new Color(.3f, .34f, .3f);
                    Toggle checkBox = boxRect.gameObject.AddComponent<Toggle>(); checkBox.targetGraphic = box; checkBox.toggleTransition = Toggle.ToggleTransition.None;
                    GameObject check = Rect("Checked", boxRect, new Vector2(.5f, .5f), Vector2.zero, new Vector2(14f, 14f)).gameObject;
                    Image mark = check.AddComponent<Image>(); mark.raycastTarget = false; mark.color = HudStyle.DefaultColour;
                    checkBox.SetIsOnWithoutNotify(setting.Value); check.SetActive(setting.Value);
                    // setting, check and kind are declared inside the loops, so each listener
                    // captures its own row and channel rather than the last ones.
                    checkBox.onValueChanged.AddListener(value => { setting.Value = value; check.SetActive(value); plugin.Notice(kind + " " + setting.Definition.Key + ": " + (value ? "on" : "off")); });
                    filterToggles.Add(checkBox); filterChecks.Add(check);
                }
            }
            filterButton.SetActive(false); filterPanel.SetActive(false);
        }

        /// <summary>
        /// While the map is open and its large image exists, mapUi is re-parented onto that image,
        /// stretched over it and moved to the last sibling so it draws over the map; otherwise it
        /// returns under root and is hidden.
        /// </summary>
        internal void UpdateFilters(bool mapOpen)
        {
            Minimap map = Minimap.instance;
            if (mapOpen && map && map.m_mapImageLarge)
            {
                if (mapUi.parent != map.m_mapImageLarge.transform)
                    mapUi.SetParent(map.m_mapImageLarge.transform, false);
                mapUi.anchorMin = Vector2.zero; mapUi.anchorMax = Vector2.one;
                mapUi.offsetMin = mapUi.offsetMax = Vector2.zero;
                mapUi.SetAsLastSibling();
            }
            else if (mapUi.parent != root.transform)
                mapUi.SetParent(root.transform, false);
            mapUi.gameObject.SetActive(mapOpen && map && map.m_mapImageLarge);
            mapHint.gameObject.SetActive(mapOpen);
            // Priority: the config switch message first, then unavailable storage, else the
            // control help; a status from SetStatus is added underneath for six seconds.
            mapHint.text = !plugin.EnableWaypoints.Value ? "Waypoints disabled in config"
                : !plugin.Active ? "Waypoint storage unavailable - check the log"
                : "Ctrl + double-left-click: add waypoint   |   Ctrl + right-click: remove waypoint";
            if (Time.unscaledTime < statusUntil && !string.IsNullOrEmpty(mapStatus))
                mapHint.text += "\n" + mapStatus;
            filterButton.SetActive(mapOpen);
            filterPanel.SetActive(mapOpen && filtersOpen);
            // Re-syncs every checkbox from config each call without raising events, so config
            // changes made elsewhere show up without the listeners writing back or posting
            // notices.
            for (int k = 0; k < filterToggles.Count; ++k)
            {
                MarkerRule rule = plugin.Markers[(MarkerKind)(k / 2)];
                bool value = k % 2 == 0 ? rule.Map.Value : rule.Compass.Value;
                filterToggles[k].SetIsOnWithoutNotify(value);
                filterChecks[k].SetActive(value);
            }
        }

        /// <summary>
        /// Steps run in order: build if needed, visibility gate, layout and colours, map controls,
        /// then the compass strip and markers, then the throttled text refresh.
        /// </summary>
        internal void Tick()
        {
            if (!root && !Build()) return;
            // Shown only for a living local player while the large map is open or the game HUD is
            // visible.
            bool alive = Player.m_localPlayer && !Player.m_localPlayer.IsDead() && ((Minimap.instance && Minimap.instance.m_mode == Minimap.MapMode.Large) || (Hud.instance && Hud.instance.IsVisible()));
            root.SetActive(alive);
            if (!alive)
            {
                if (mapUi) mapUi.gameObject.SetActive(false);
                return;
            }
            hud.anchoredPosition = new Vector2(0f, -plugin.TopOffset.Value - 25f * plugin.HudScale.Value);
            hud.localScale = Vector3.one * plugin.HudScale.Value;
            ApplyVisibility(); ApplyColours();
            bool mapOpen = Minimap.instance && Minimap.instance.m_mode == Minimap.MapMode.Large;
            removeToggle.gameObject.SetActive(plugin.Active && plugin.EnableWaypoints.Value && mapOpen);
            removeToggle.SetIsOnWithoutNotify(plugin.AutoRemoveVisited.Value);
            removeCheck.SetActive(plugin.AutoRemoveVisited.Value);
            UpdateFilters(mapOpen);

            Camera camera = Utils.GetMainCamera();
            // Uses the camera's yaw when CameraHeading is on and a main camera exists, else the
            // player's body yaw.
            float direction = plugin.CameraHeading.Value && camera
                ? camera.transform.eulerAngles.y
                : Player.m_localPlayer.transform.eulerAngles.y;
            if (plugin.ShowCompass.Value)
            {
                for (int i = 0; i < bearings.Count; ++i)
                {
                    // Scale is 3 px per degree, so ±90° reaches ±270 px in the 600 px strip.
                    // Labels are hidden past 90° and fade beyond 76°: at 85° alpha is (94 − 85) /
                    // 18 = 0.5 of the compass alpha, at 90° about 0.22.
                    float delta = NavigationMath.Delta(i * 22.5f, direction);
                    TextMeshProUGUI bearing = bearings[i];
                    bearing.gameObject.SetActive(Math.Abs(delta) <= 90f);
                    bearing.rectTransform.anchoredPosition = new Vector2(delta * 3f, 0f);
                    bearing.alpha = compassColour.a * Mathf.Clamp01((94f - Math.Abs(delta)) / 18f);
                }
                // Rounding can reach 360, which the modulo turns into 0, so 359.6° shows "000°".
                // The text is rewritten only when the whole degree changes.
                int degrees = Mathf.RoundToInt(direction) % 360;
                if (previousHeading != degrees) { heading.text = degrees.ToString("000") + "°"; previousHeading = degrees; }
                var points = plugin.Engine.Document.Points;
                int active = plugin.Engine.ActiveIndex;
                // The diamond shows only when waypoints are enabled, storage is active, a waypoint
                // is selected and it lies within the Waypoints compass range.
                bool routed = plugin.Active && plugin.EnableWaypoints.Value && active >= 0
                    && plugin.Markers[MarkerKind.Waypoints].InCompassRange(Player.m_localPlayer.transform.position, new Vector3(points[active].X, points[active].Y, points[active].Z));
                destination.gameObject.SetActive(routed);
                // These follow the Waypoints marker colour each frame, replacing the compass
                // colour set in ApplyColours.
                destination.color = plugin.Markers[MarkerKind.Waypoints].GetColour();
                target.color = destination.color;
                nextDiamond.gameObject.SetActive(routed);
                nextDiamond.color = destination.color;
                if (routed)
                {
                    Vector3 origin = Player.m_localPlayer.transform.position;
                    float distance = NavigationMath.Distance(points[active].X - origin.x, points[active].Z - origin.z);
                    nextDiamond.rectTransform.sizeDelta = Vector2.one * (20f * plugin.Markers.IconScale(distance));
                    // Clamped to the strip edge: at relative = 120° the text sits at x = 270 and
                    // shows "›", and the diamond is hidden so only the arrow points the way.
                    float relative = NavigationMath.Delta(NavigationMath.Bearing(points[active].X - origin.x, points[active].Z - origin.z), direction);
                    destination.rectTransform.anchoredPosition = new Vector2(Mathf.Clamp(relative, -90f, 90f) * 3f, -13f);
                    destination.text = relative < -90f ? "‹" : relative > 90f ? "›" : "";
                    nextDiamond.gameObject.SetActive(Math.Abs(relative) <= 90f);
                    nextDiamond.rectTransform.anchoredPosition = destination.rectTransform.anchoredPosition;
                }
                UpdateMapMarkers(direction);
            }
            // The clock and waypoint distance change slowly, so they are rebuilt at most every 0.1
            // s of unscaled time, which keeps running while game time is scaled.
            if (Time.unscaledTime >= nextText)
            {
                nextText = Time.unscaledTime + .1f;
                if (plugin.ShowClock.Value)
                    time.text = EnvMan.instance ? (plugin.VagueTime.Value ? NavigationMath.VagueClock(EnvMan.instance.GetDayFraction()) : NavigationMath.Clock(EnvMan.instance.GetDayFraction(), plugin.TwelveHour.Value)) : "--";
                if (plugin.ShowCompass.Value)
                {
                    RouteDocument document = plugin.Engine.Document; int active = plugin.Engine.ActiveIndex;
                    // Relies on the routed result from this frame; the early return is safe only
                    // because this is the last step of Tick.
                    if (!destination.gameObject.activeSelf) { target.text = ""; return; }
                    Waypoint point = document.Points[active];
                    Vector3 from = Player.m_localPlayer.transform.position;
                    float delta = NavigationMath.Delta(NavigationMath.Bearing(point.X - from.x, point.Z - from.z), direction);
                    // Within ±8° the line starts with "◆", otherwise with an arrow toward the
                    // turn; the distance is horizontal and rounded to whole metres.
                    target.text = (delta < -8f ? "‹ " : delta > 8f ? "› " : "◆ ") + "Next Waypoint · " + Mathf.RoundToInt(NavigationMath.Distance(point.X - from.x, point.Z - from.z)) + " m";
                }
            }
        }

        /// <summary>
        /// With the compass shown, the clock sits ClockOffset px below the compass centre; without
        /// it, it moves up to the centre.
        /// </summary>
        internal void ApplyVisibility()
        {
            compass.SetActive(plugin.ShowCompass.Value);
            clock.SetActive(plugin.ShowClock.Value);
            clock.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, plugin.ShowCompass.Value ? -plugin.ClockOffset.Value : 0f);
        }

        /// <summary>
        /// Each colour string is parsed only when it differs from the last applied one, so an
        /// unchanged invalid value posts its notice once, not every frame.
        /// </summary>
        internal void ApplyColours()
        {
            if (appliedCompassColour != plugin.CompassColour.Value)
            {
                appliedCompassColour = plugin.CompassColour.Value;
                if (!HudStyle.TryColour(appliedCompassColour, out compassColour)) plugin.Notice("Invalid CompassColor; using default warm white");
                foreach (TextMeshProUGUI text in bearings) text.color = compassColour;
                heading.color = target.color = destination.color = compassColour;
            }
            if (appliedClockColour != plugin.ClockColour.Value)
            {
                appliedClockColour = plugin.ClockColour.Value;
                Color colour;
                if (!HudStyle.TryColour(appliedClockColour, out colour)) plugin.Notice("Invalid ClockColor; using default warm white");
                time.color = colour;
            }
        }

        /// <summary>
        /// Insertion into the sorted list by squared horizontal distance, so no square root is
        /// needed. An equal distance goes after existing entries; a point that would land at index
        /// 16 or later is dropped, and an insert into a full list trims the 17th. Example: with 16
        /// entries and a point closer than the 5th, it goes in at index 4 and the old last entry is
        /// removed.
        /// </summary>
        private void Consider(Vector3 pos, Vector3 origin, Sprite icon, Color colour)
        {
            float distance = new Vector2(pos.x - origin.x, pos.z - origin.z).sqrMagnitude;
            int index = 0;
            while (index < nearby.Count && new Vector2(nearby[index].Position.x - origin.x, nearby[index].Position.z - origin.z).sqrMagnitude <= distance) index++;
            if (index >= 16) return;
            nearby.Insert(index, new CompassTarget { Position = pos, Icon = icon, Colour = colour });
            if (nearby.Count > 16) nearby.RemoveAt(16);
        }

        /// <summary>
        /// Rescans sources only when the 0.25 s timer has expired, but repositions and resizes the
        /// pooled images every frame, so markers track turning smoothly between scans.
        /// </summary>
        private void UpdateMapMarkers(float direction)
        {
            Vector3 origin = Player.m_localPlayer.transform.position;
            if (Time.unscaledTime >= nextPinScan)
            {
                nextPinScan = Time.unscaledTime + .25f;
                nearby.Clear();
                foreach (TrackedObject tracked in plugin.Tracker.Objects.Values)
                {
                    MarkerKind kind = (MarkerKind)tracked.Record.Kind;
                    MarkerRule rule = plugin.Markers[kind];
                    if (rule.InCompassRange(origin, tracked.Record.Position))
                    {
                        Color colour = rule.GetColour();
                        // Tracked objects with a LastSeen value are drawn at 65% of their colour's
                        // alpha.
                        if (tracked.LastSeen) colour.a *= .65f;
                        Consider(tracked.Record.Position, origin, MarkerSprites.Get(kind), colour);
                    }
                }
                // The selected waypoint is shown by the compass diamond instead.
                if (plugin.Active && plugin.EnableWaypoints.Value)
                {
                    MarkerRule rule = plugin.Markers[MarkerKind.Waypoints];
                    foreach (Waypoint point in plugin.Engine.Document.Points)
                    {
                        if (plugin.Engine.ActiveIndex >= 0 && point == plugin.Engine.Document.Points[plugin.Engine.ActiveIndex]) continue;
                        Vector3 position = new Vector3(point.X, point.Y, point.Z);
                        if (rule.InCompassRange(origin, position))
                        {
                            Color colour = rule.GetColour();
                            // Visited waypoints are drawn at half their colour's alpha.
                            if (point.Visited) colour.a *= .5f;
                            Consider(position, origin, MarkerSprites.Get(MarkerKind.Waypoints), colour);
                        }
                    }
                }
                Minimap map = Minimap.instance;
                // Reads the minimap's pin list through reflection; any failure leaves null and
                // native pins are left out of this scan.
                List<Minimap.PinData> nativePins = map && MapPins != null ? MapPins.GetValue(map) as List<Minimap.PinData> : null;
                if (nativePins != null)
                    foreach (Minimap.PinData pin in nativePins)
                    {
                        MarkerRule rule = plugin.Markers[MarkerSettings.Category(pin)];
                        // Skips checked pins, pins without an icon, and None or EventArea pins,
                        // then applies the range rule of the category the pin maps to.
                        if (!pin.m_checked && pin.m_icon && pin.m_type != Minimap.PinType.None
                            && pin.m_type != Minimap.PinType.EventArea && rule.InCompassRange(origin, pin.m_pos))
                            Consider(pin.m_pos, origin, pin.m_icon, CarturCompatibility.Colour(pin, rule.GetColour()));
                    }
            }
            for (int i = 0; i < mapMarkers.Count; ++i)
            {
                Image marker = mapMarkers[i];
                bool valid = i < nearby.Count;
                float relative = valid ? NavigationMath.Delta(NavigationMath.Bearing(nearby[i].Position.x - origin.x, nearby[i].Position.z - origin.z), direction) : 0f;
                marker.gameObject.SetActive(valid && Math.Abs(relative) <= 90f);
                if (!valid) continue;
                marker.sprite = nearby[i].Icon;
                marker.color = nearby[i].Colour;
                marker.rectTransform.anchoredPosition = new Vector2(relative * 3f, -13f);
                float distance = NavigationMath.Distance(nearby[i].Position.x - origin.x, nearby[i].Position.z - origin.z);
                // Base size 18 px scaled by the distance factor from the marker settings, matching
                // the 20 px base used for the active diamond.
                marker.rectTransform.sizeDelta = Vector2.one * (18f * plugin.Markers.IconScale(distance));
            }
            // Keeps the destination arrow as the compass's last child so it draws over the pin
            // images and the diamond.
            if (destination.transform.GetSiblingIndex() != compass.transform.childCount - 1)
                destination.transform.SetAsLastSibling();
        }

        /// <summary>
        /// mapUi may be parented under the map image rather than root, so it is hidden separately.
        /// </summary>
        internal void Hide()
        {
            if (root) root.SetActive(false);
            if (mapUi) mapUi.gameObject.SetActive(false);
        }

        internal void Reset()
        {
            // Destroyed on its own because it may be parented under the map image, where
            // destroying root would leave it behind.
            if (mapUi) UnityEngine.Object.Destroy(mapUi.gameObject);
            mapUi = null;
            if (root) UnityEngine.Object.Destroy(root);
            // Cleared so the next Build, triggered by root being null, refills the pools from
            // scratch and does not keep stale references.
            root = null; bearings.Clear(); mapMarkers.Clear(); nearby.Clear();
            filterToggles.Clear(); filterChecks.Clear(); filtersOpen = false;
            previousHeading = -1; appliedCompassColour = appliedClockColour = null;
        }
        /// <summary>
        /// Each call replaces the previous message and restarts the six-second display window.
        /// </summary>
        internal void SetStatus(string value)
        {
            mapStatus = value;
            statusUntil = Time.unscaledTime + 6f;
        }

        /// <summary>
        /// Snapshot of one marker taken at scan time; position, icon and colour are kept until the
        /// next scan.
        /// </summary>
        private sealed class CompassTarget
        {
            internal Vector3 Position;
            internal Sprite Icon;
            internal Color Colour;
        }
    }
}
