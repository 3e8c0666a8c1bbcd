/*
 * Looks up Cartur's Map Pins in BepInEx's plugin registry and, if it is loaded, binds its
 * pin-style methods by reflection. Colour tries a colour based on the pin's position first, then a
 * tint based on the pin type. It returns the caller's fallback when the mod is absent, a method
 * was not bound, neither lookup yields a colour, or a call throws.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CompassWaypointsClock
{
    // Optional runtime bridge to Cartur's Map Pins styling. Cartur is never copied into this
    // package; the compass works normally when the mod is absent.
    internal static class CarturCompatibility
    {
        internal const string Id = "com.jekkle.valheim.carturmappins";
        internal static bool Active;
        private static MethodInfo styleFor;
        private static MethodInfo colourFor;
        private static MethodInfo tintFor;
        private static bool warned;

        internal static void Initialize()
        {
            // Active becomes true whenever the plugin is registered, even if Bind later finds none
            // of the methods; Colour then just returns the fallback.
            Active = Chainloader.PluginInfos.TryGetValue(Id, out var info);
            if (!Active) return;
            Bind(info.Instance.GetType().Assembly);
            Plugin.Instance.Notice("Cartur's Map Pins detected: original pin icons and colours supported on the compass.");
        }

        internal static void Bind(Assembly assembly)
        {
            var type = assembly.GetType("CarturMapPins.PinStyles");
            // Without the PinStyles type, all three method handles stay null.
            if (type == null) return;
            styleFor = AccessTools.Method(type, "For", new[] { typeof(Vector3) });
            colourFor = AccessTools.Method(type, "ColourFor");
            tintFor = AccessTools.Method(type, "TintFor");
        }

        internal static Color Colour(Minimap.PinData pin, Color fallback)
        {
            if (!Active) return fallback;
            try
            {
                if (styleFor != null && colourFor != null)
                {
                    // For maps the pin position to a style, and ColourFor maps that style to a
                    // colour; any result that is not a Color falls through to the tint lookup.
                    var custom = colourFor.Invoke(null, new[] { styleFor.Invoke(null, new object[] { pin.m_pos }) });
                    if (custom is Color configured) return configured;
                }
                if (tintFor != null)
                {
                    var args = new object[] { pin.m_type, Color.white };
                    // TintFor returns whether a tint applies. Reflection copies the ref or out
                    // colour back into args[1], which is why it is read from there.
                    if ((bool)tintFor.Invoke(null, args)) return (Color)args[1];
                }
            }
            catch (Exception exception)
            {
                // Only the first failure is reported, so later failing calls fall back quietly.
                if (!warned && Plugin.Instance)
                {
                    warned = true;
                    Plugin.Instance.Notice("Cartur colour lookup unavailable; compass icons still work: " +
                        exception.GetBaseException().Message);
                }
            }
            return fallback;
        }
    }
}
