using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CompassWaypointsClock
{
    internal static class Controls
    {
        private static readonly MethodInfo MapPosition = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
        private static readonly PropertyInfo PinRadius = AccessTools.Property(typeof(Minimap), "PinInteractRadius");
        private static float nextHint;

        /// <summary>
        /// The order sets which reason is reported when several apply. A focused text field is
        /// checked before the player, so typing blocks input even with no local player.
        /// </summary>
        internal static string BlockReason()
        {
            var player = Player.m_localPlayer;
            var selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            if (selected && selected.activeInHierarchy &&
                (selected.GetComponentInParent<TMP_InputField>() || selected.GetComponentInParent<InputField>()))
                return "text field has focus";
            if (!player) return "no local player";
            if (player.IsDead()) return "player is dead";
            if (player.IsTeleporting()) return "teleport in progress";
            if (player.InCutscene()) return "cutscene or sleep in progress";
            if (TextInput.IsVisible()) return "text entry is open";
            if (UnifiedPopup.WasVisibleThisFrame()) return "popup is open";
            if (Console.IsVisible()) return "console is open";
            if (Menu.IsVisible()) return "menu is open";
            if (StoreGui.IsVisible()) return "store is open";
            if (InventoryGui.IsVisible()) return "inventory is open";
            if (Chat.instance && Chat.instance.HasFocus()) return "chat has focus";
            return null;
        }

        internal static bool Blocked() => BlockReason() != null;

        internal static bool MapChord()
        {
            var plugin = Plugin.Instance;
            var map = Minimap.instance;
            // Ctrl actions count only on the large map with the pointer inside its image. Minimap
            // mode or a click outside the image falls through as not a chord.
            if (!plugin || !plugin.Active || !plugin.EnableWaypoints.Value || Blocked() ||
                !map || map.m_mode != Minimap.MapMode.Large || !map.m_mapImageLarge ||
                !RectTransformUtility.RectangleContainsScreenPoint(map.m_mapImageLarge.rectTransform, ZInput.pointerPosition))
                return false;
            var chord = ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl);
            // Alt or Shift together with Ctrl cancels the chord, leaving those combinations to
            // other bindings.
            var others = ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt) ||
                ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift);
            return chord && !others;
        }

        internal static bool Dispatch(Plugin plugin, string action, Vector3 position, float radius)
        {
            if (action == "OnMapDblClick")
                plugin.Add(position, false, "Waypoint " + (plugin.Engine.Document.Points.Count + 1));
            else if (action == "OnMapLeftClick" && Time.unscaledTime >= nextHint)
            {
                // Rate-limits the hint to once every 3 seconds of unscaled time, so it still
                // expires while the game is paused.
                nextHint = Time.unscaledTime + 3f;
                plugin.Notice("Hold Ctrl and double-left-click to add a waypoint");
            }
            else if (action == "RemovePinUnderPointer")
            {
                var index = plugin.Engine.FindNearest(position.x, position.z, radius);
                if (index >= 0) plugin.Change(() => plugin.Engine.Remove(index, plugin.Now),
                    plugin.Engine.Label(index) + " removed");
                else plugin.Notice("No waypoint near the cursor");
            }
            // Always returns false, so the game's own double-click, left-click and remove handlers
            // are skipped for chord input.
            return false;
        }

        internal static bool Handle(Minimap map, string action)
        {
            try
            {
                // Without the chord the game handler runs as usual. The notice appears only when
                // Ctrl was held, explaining why the chord was not taken.
                if (!MapChord())
                {
                    var plugin = Plugin.Instance;
                    if (plugin && (ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl)))
                        plugin.Notice(!plugin.EnableWaypoints.Value ? "Waypoints disabled in config" :
                            !plugin.Active ? "Waypoint storage unavailable - check the log" :
                            "Waypoint input blocked: " + (BlockReason() ?? "use Ctrl only over the large map"));
                    return true;
                }
                var position = (Vector3)MapPosition.Invoke(map, new object[] { ZInput.pointerPosition });
                return Dispatch(Plugin.Instance, action, position, (float)PinRadius.GetValue(map, null));
            }
            catch (Exception error)
            {
                Plugin.Instance.Notice("Waypoint action failed: " + error.Message);
                return false;
            }
        }
    }

    [HarmonyPatch]
    internal static class MapWaypointControls
    {
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var name in new[] { "OnMapDblClick", "OnMapLeftClick", "RemovePinUnderPointer" })
                yield return AccessTools.Method(typeof(Minimap), name);
        }

        /// <summary>
        /// One prefix serves all three targets, telling them apart by the patched method's name.
        /// </summary>
        private static bool Prefix(Minimap __instance, MethodBase __originalMethod) =>
            Controls.Handle(__instance, __originalMethod.Name);
    }
}
