/*
 * Two Harmony postfixes on Minimap apply the plugin's per-category marker rules to pins. After
 * UpdatePins, each pin in the map's private list is shown or hidden and tinted with its rule's
 * colour. After GetClosestPin, a pin whose category is hidden on the map is dropped from the
 * result. RequestRefresh sets the map's private update-required flag through reflection.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CompassWaypointsClock;

/// <summary>
/// Applies each marker category's map visibility and colour to minimap pins.
/// </summary>
[HarmonyPatch(typeof(Minimap), "UpdatePins")]
internal static class SavedPinStyle
{
    private static readonly FieldInfo Pins = AccessTools.Field(typeof(Minimap), "m_pins");
    private static readonly FieldInfo Refresh = AccessTools.Field(typeof(Minimap), "m_pinUpdateRequired");

    internal static void RequestRefresh(Minimap map)
    {
        // Unity's bool conversion is also false for a destroyed map, so the reflective write is
        // skipped then.
        if (map)
            Refresh.SetValue(map, true);
    }

    private static void Postfix(Minimap __instance)
    {
        Plugin plugin = Plugin.Instance;
        // Pins stay untouched until the plugin and its rule table exist.
        if (!plugin || plugin.Markers == null)
            return;
        foreach (Minimap.PinData pin in (List<Minimap.PinData>)Pins.GetValue(__instance))
        {
            MarkerRule rule = plugin.Markers[MarkerSettings.Category(pin)];
            if (pin.m_uiElement)
                pin.m_uiElement.gameObject.SetActive(rule.Map.Value);
            // The name label is hidden separately only when the rule hides the category; this code
            // never turns it back on.
            if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameGameObject && !rule.Map.Value)
                pin.m_NamePinData.PinNameGameObject.SetActive(false);
            if (pin.m_iconElement)
            {
                Color colour = rule.GetColour();
                // The pin's own alpha scales the rule's alpha; for example, rule alpha 0.5 on an
                // icon at 0.4 gives 0.2.
                colour.a *= pin.m_iconElement.color.a;
                pin.m_iconElement.color = colour;
                if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameText)
                    pin.m_NamePinData.PinNameText.color = colour;
            }
        }
    }
}

/// <summary>
/// Pins of a category hidden on the map cannot be picked by the cursor.
/// </summary>
[HarmonyPatch(typeof(Minimap), "GetClosestPin")]
internal static class HiddenSavedPinInput
{
    private static void Postfix(ref Minimap.PinData __result)
    {
        Plugin plugin = Plugin.Instance;
        // A null result keeps the cursor from picking a pin of a hidden category.
        if (plugin && plugin.Markers != null && __result != null && !plugin.Markers[MarkerSettings.Category(__result)].Map.Value)
            __result = null;
    }
}
