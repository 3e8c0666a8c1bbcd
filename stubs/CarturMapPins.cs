// Stand-in for the map-pins mod that CarturCompatibility bridges to: a plugin under its GUID, and the
// pin styles it holds, as the host's `cartur colour` and `cartur tint` commands give them.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace CarturMapPins
{
    [BepInPlugin("com.jekkle.valheim.carturmappins", "Map Pins", "1.0.0")]
    public sealed class MapPinsPlugin : BaseUnityPlugin { }

    public static class PinStyles
    {
        public sealed class Style { public Vector3 Position; public Color Colour; }

        private static readonly List<Style> styles = new List<Style>();
        private static readonly Dictionary<Minimap.PinType, Color> tints = new Dictionary<Minimap.PinType, Color>();

        public static void SetColour(Vector3 position, Color colour) => styles.Add(new Style { Position = position, Colour = colour });
        public static void SetTint(Minimap.PinType type, Color colour) => tints[type] = colour;

        /// <summary>The style of the pin at that point (within a metre, on the ground plane), or null.</summary>
        public static Style For(Vector3 position)
            => styles.FindLast(s => new Vector2(s.Position.x - position.x, s.Position.z - position.z).sqrMagnitude <= 1f);

        public static Color? ColourFor(Style style) => style?.Colour;

        public static bool TintFor(Minimap.PinType type, out Color tint) => tints.TryGetValue(type, out tint);
    }
}
