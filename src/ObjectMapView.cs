/*
 * Draws ship, portal, cart and waypoint markers over the minimap image. Draw attaches a masked
 * overlay to whichever map image is current, places each enabled tracked object and waypoint
 * through DrawOne, and then hides pooled markers that were not placed in this pass. Markers are
 * kept by key and reused, and Reset destroys the overlay and forgets them all.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CompassWaypointsClock
{
    internal sealed class ObjectMapView
    {
        /// <summary>
        /// Tracked kinds are drawn in this order, and waypoints after them, so under the 512 cap
        /// the earlier kinds win.
        /// </summary>
        private static readonly MarkerKind[] Priority = { MarkerKind.Ships, MarkerKind.Portals, MarkerKind.Carts };
        private sealed class Marker { internal RectTransform Root; internal Image Icon; internal TMP_Text Text; internal string Label; internal bool Stale; }
        private readonly Plugin plugin;
        private RectTransform overlay;
        private RawImage image;
        /// <summary>
        /// Pool keyed by tracked key or waypoint id; only Reset empties it.
        /// </summary>
        private readonly Dictionary<string, Marker> markers = new Dictionary<string, Marker>();
        /// <summary>
        /// Holds the keys placed in the current pass, used both for the cap and to hide leftover
        /// markers.
        /// </summary>
        private readonly HashSet<string> shown = new HashSet<string>();
        /// <summary>
        /// This is the engine revision the cached labels were built for; -1 forces a rebuild on the
        /// first draw.
        /// </summary>
        private int revision = -1;
        private readonly List<string> waypointLabels = new List<string>();

        internal ObjectMapView(Plugin owner) => plugin = owner;

        internal static bool Project(Vector3 position, int textureSize, float pixelSize, Rect uv, Rect rect, out Vector2 local)
        {
            local = Vector2.zero;
            if (textureSize <= 0 || pixelSize <= 0f || uv.width <= 0f || uv.height <= 0f) return false;
            // World x and z become texture pixels centred on the map, then 0..1 coordinates: with
            // textureSize 2048 and pixelSize 12, x = 1200 gives (100 + 1024) / 2048, about 0.549.
            var uv01 = new Vector2((position.x / pixelSize + textureSize / 2) / textureSize, (position.z / pixelSize + textureSize / 2) / textureSize);
            // Points outside the visible uv window of the map are not drawn.
            if (!uv.Contains(uv01)) return false;
            // The offset is measured from the rect's bottom-left, matching markers anchored at
            // (0,0).
            local = new Vector2((uv01.x - uv.xMin) / uv.width * rect.width, (uv01.y - uv.yMin) / uv.height * rect.height);
            return true;
        }

        internal void Draw()
        {
            var map = Minimap.instance; if (!map || !Player.m_localPlayer || map.m_mode == Minimap.MapMode.None) { Hide(); return; }
            var raw = map.m_mode == Minimap.MapMode.Large ? map.m_mapImageLarge : map.m_mapImageSmall;
            if (!raw) { Hide(); return; }
            // The small and large maps use different images, so a mode switch reparents the same
            // overlay to stretch over the new one.
            if (image != raw || !overlay)
            {
                image = raw;
                if (!overlay)
                {
                    overlay = new GameObject("CWC object markers", typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
                }
                overlay.SetParent(image.transform, false);
                overlay.anchorMin = Vector2.zero; overlay.anchorMax = Vector2.one; overlay.offsetMin = overlay.offsetMax = Vector2.zero;
            }
            overlay.gameObject.SetActive(true); shown.Clear();
            TMP_FontAsset font = InventoryGui.instance && InventoryGui.instance.m_playerName ? InventoryGui.instance.m_playerName.font : TMP_Settings.defaultFontAsset;
            // Without a font nothing is placed or hidden this pass.
            if (!font) return;
            foreach (var kind in Priority)
            {
                if (!plugin.Markers[kind].Map.Value) continue;
                foreach (var pair in plugin.Tracker.Objects)
                {
                    var tracked = pair.Value;
                    if (tracked.Record.Kind != (int)kind) continue;
                    DrawOne(tracked.Key, tracked.Record.Position, kind, tracked.Record.Name, tracked.LastSeen, font, map);
                }
            }
            // Labels are rebuilt only when the engine revision changes, not on every draw.
            if (plugin.Active && revision != plugin.Engine.Revision)
            {
                revision = plugin.Engine.Revision;
                waypointLabels.Clear();
                for (int i = 0; i < plugin.Engine.Document.Points.Count; i++)
                    waypointLabels.Add(plugin.Engine.Label(i) + (plugin.Engine.Document.Points[i].Visited ? " (visited)" : ""));
            }
            if (plugin.Active && plugin.EnableWaypoints.Value && plugin.Markers[MarkerKind.Waypoints].Map.Value)
                for (int i = 0; i < plugin.Engine.Document.Points.Count; i++)
                {
                    var point = plugin.Engine.Document.Points[i];
                    DrawOne(point.Id, new Vector3(point.X, point.Y, point.Z), MarkerKind.Waypoints, waypointLabels[i], false, font, map);
                }
            foreach (var pair in markers) if (!shown.Contains(pair.Key)) pair.Value.Root.gameObject.SetActive(false);
        }

        private void DrawOne(string key, Vector3 position, MarkerKind kind, string label, bool stale, TMP_FontAsset font, Minimap map)
        {
            // Past 512 placed markers, and for objects off the visible map, nothing is added to
            // shown, so those markers end up hidden.
            if (shown.Count >= 512 || !Project(position, map.m_textureSize, map.m_pixelSize, image.uvRect, image.rectTransform.rect, out var local)) return;
            shown.Add(key);
            Marker marker;
            if (!markers.TryGetValue(key, out marker))
            {
                var root = new GameObject("CWC " + kind, typeof(RectTransform)).GetComponent<RectTransform>();
                root.SetParent(overlay, false); root.anchorMin = root.anchorMax = Vector2.zero; root.sizeDelta = new Vector2(28, 28);
                var icon = root.gameObject.AddComponent<Image>(); icon.sprite = MarkerSprites.Get(kind); icon.raycastTarget = false; icon.preserveAspect = true;
                var textRect = new GameObject("Label", typeof(RectTransform)).GetComponent<RectTransform>(); textRect.SetParent(root, false); textRect.anchoredPosition = new Vector2(0, -26); textRect.sizeDelta = new Vector2(200, 24);
                // The label object stays inactive while TextMeshPro is added and configured, and
                // is switched on afterwards.
                textRect.gameObject.SetActive(false);
                var text = textRect.gameObject.AddComponent<TextMeshProUGUI>(); text.font = font; text.fontSize = 14; text.alignment = TextAlignmentOptions.Center; text.richText = false; text.raycastTarget = false; text.textWrappingMode = TextWrappingModes.NoWrap; text.overflowMode = TextOverflowModes.Ellipsis; textRect.gameObject.SetActive(true);
                marker = new Marker { Root = root, Icon = icon, Text = text };
                markers.Add(key, marker);
            }
            marker.Root.gameObject.SetActive(true); marker.Root.anchoredPosition = local;
            // The text is reassigned only when the label or stale flag changes.
            if (marker.Label != label || marker.Stale != stale)
            {
                marker.Label = label; marker.Stale = stale;
                marker.Text.text = label + (stale ? " (last seen)" : "");
            }
            // Objects known only from earlier sightings are drawn at 65% of the kind's alpha.
            var colour = plugin.Markers[kind].GetColour(); if (stale) colour.a *= 0.65f;
            marker.Icon.color = marker.Text.color = colour;
            marker.Text.gameObject.SetActive(map.m_mode == Minimap.MapMode.Large);
        }

        internal void Hide() { if (overlay) overlay.gameObject.SetActive(false); }
        internal void Reset()
        {
            if (overlay) UnityEngine.Object.Destroy(overlay.gameObject);
            // Destroying the overlay also destroys its child markers, so the pool is cleared to
            // match.
            overlay = null; image = null; markers.Clear(); shown.Clear(); revision = -1; waypointLabels.Clear();
        }
    }
}
