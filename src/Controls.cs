/*
 * Decides whether a click on the large map is a waypoint action and routes it. A Harmony prefix on
 * three Minimap handlers passes the handler name to Handle. Handle checks MapChord, which is built
 * on BlockReason, converts the pointer to a world position, and hands both to Dispatch. Dispatch
 * adds a waypoint, shows a hint, or removes one through the plugin. The prefix's result controls
 * vanilla: true lets Valheim's handler run, and false skips it.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace CompassWaypointsClock
{
    internal static class Controls
    {
        private static readonly MethodInfo MapPosition = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
        private static readonly PropertyInfo PinRadius = AccessTools.Property(typeof(Minimap), "PinInteractRadius");
        /// <summary>
        /// This is the earliest unscaled time the left-click hint may show again; starting at 0
        /// lets the first hint appear at once.
        /// </summary>
        private static float nextHint;

        // Vanilla can report TextInput as invisible before Unity's selected EventSystem object is
        // cleared, so a focused input field is checked first.
        internal static string BlockReason()
        {
            var player = Player.m_localPlayer;
            var selected = UnityEngine.EventSystems.EventSystem.current
                ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
            if (selected && selected.activeInHierarchy && (selected.GetComponentInParent<TMPro.TMP_InputField>()
                || selected.GetComponentInParent<UnityEngine.UI.InputField>())) return "text field has focus";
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
            // Null means nothing blocks input; otherwise the first matching check supplies the
            // reason shown to the player.
            return null;
        }

        internal static bool Blocked() => BlockReason() != null;

        // Ctrl alone is required on every map-pin action. The pointer must also be over
        // Valheim's large map surface.
        internal static bool MapChord()
        {
            var plugin = Plugin.Instance;

            var map = Minimap.instance;
            // Every condition must hold: plugin active with waypoints enabled, input not blocked,
            // large map shown with the pointer inside its image, a Ctrl key down, and no Alt or
            // Shift key down.
            return plugin && plugin.Active && plugin.EnableWaypoints.Value && !Blocked() && map
                && map.m_mode == Minimap.MapMode.Large && map.m_mapImageLarge
                && RectTransformUtility.RectangleContainsScreenPoint(map.m_mapImageLarge.rectTransform,
                    ZInput.pointerPosition) && (ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl)) &&
                !(ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt) ||
                  ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift));
        }

        // Unit-testable dispatch used by the Harmony wrapper. It always returns false so the
        // vanilla handler is skipped.
        internal static bool Dispatch(Plugin plugin, string action, Vector3 position, float radius)
        {
            if (action == "OnMapDblClick")
                plugin.Add(position, false, "Waypoint " + (plugin.Engine.Document.Points.Count + 1));
            else if (action == "OnMapLeftClick" && Time.unscaledTime >= nextHint)
            {
                // Unscaled time limits the hint to once every 3 seconds, and a zero time scale
                // does not stall it.
                nextHint = Time.unscaledTime + 3f;
                plugin.Notice("Hold Ctrl and double-left-click to add a waypoint");
            }
            else if (action == "RemovePinUnderPointer")
            {
                // The search uses x and z only, within the map's pin interaction radius; a
                // negative index means nothing was in range.
                var index = plugin.Engine.FindNearest(position.x, position.z, radius);
                if (index >= 0) plugin.Change(() => plugin.Engine.Remove(index, plugin.Now),
                    plugin.Engine.Label(index) + " removed");
                else plugin.Notice("No waypoint near the cursor");
            }
            return false;
        }

        internal static bool Handle(Minimap map, string action)
        {
            try
            {
                // The text popup and existing pins have priority; every waypoint action remains Ctrl only.
                if (ExtraMapPins.PointerOver()) return false;
                if (!MapChord())
                {
                    var plugin = Plugin.Instance;
                    // A notice is shown only when Ctrl is held. The config flag is reported first,
                    // then storage state, then the block reason; a general hint covers a wrong map
                    // mode, a pointer off the map, or an extra modifier.
                    if (plugin && (ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl)))
                        plugin.Notice(!plugin.EnableWaypoints.Value ? "Waypoints disabled in config"
                            : !plugin.Active ? "Waypoint storage unavailable - check the log"
                            : "Waypoint input blocked: " + (BlockReason() ?? "use Ctrl only over the large map"));
                    // Returning true lets Valheim's own click and pin handling run unchanged.
                    return true;
                }
                // The pointer is converted through the reflection handles cached in the static
                // fields.
                var position = (Vector3)MapPosition.Invoke(map, new object[] { ZInput.pointerPosition });
                return Dispatch(Plugin.Instance, action, position, (float)PinRadius.GetValue(map, null));
            }
            catch (System.Exception exception) { Plugin.Instance.Notice("Waypoint action failed: " + exception.Message); return false; }
        }
    }

    // Runs before Cartur's Harmony patches. Returning false skips the vanilla map click,
    // double-click and pin removal handlers.
    [HarmonyPatch]
    internal static class MapWaypointControls
    {
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            // All three handlers share one prefix, which tells them apart by the original method's
            // name.
            foreach (var name in new[] { "OnMapDblClick", "OnMapLeftClick", "RemovePinUnderPointer" })
                yield return AccessTools.Method(typeof(Minimap), name);
        }

        /// <summary>
        /// HarmonyBefore orders this prefix ahead of any registered under Cartur's plugin id.
        /// </summary>
        [HarmonyBefore(CarturCompatibility.Id)]
        private static bool Prefix(Minimap __instance, MethodBase __originalMethod)
            => Controls.Handle(__instance, __originalMethod.Name);
    }
}
