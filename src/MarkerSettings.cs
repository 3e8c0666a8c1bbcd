/*
 * Binds per-category marker settings to the BepInEx config and serves them to the rest of the mod.
 * MarkerRule holds one category's map and compass toggles, its colour text and the shared compass
 * range. MarkerSettings builds one rule per category in MarkerKind order, adds the global range
 * and size bounds, sorts minimap pins into categories and removes obsolete config keys. Rules must
 * be looked up through the indexer with a MarkerKind value.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace CompassWaypointsClock
{
    internal sealed class MarkerRule
    {
        internal readonly ConfigEntry<bool> Map;
        internal readonly ConfigEntry<bool> Compass;
        internal readonly ConfigEntry<string> Colour;
        internal readonly ConfigEntry<float> Range;
        private string cached;
        private Color colour;
        internal MarkerRule(ConfigFile config, MarkerKind kind, bool map, bool compass, string defaultColour, ConfigEntry<float> range)
        {
            // Each category gets its own section, for example "Markers - Ships".
            string section = "Markers - " + kind;
            Map = config.Bind(section, "ShowOnMap", map, "Show this category on the map. This changes visibility, never deletes objects or saved pins.");
            Compass = config.Bind(section, "ShowOnCompass", compass, "Show this category on the compass independently of its map filter.");
            Colour = config.Bind(section, "Color", defaultColour, "Hex RGB/RGBA or a colour name, such as yellow, cyan, gold or red. Applies to map icons, labels and compass markers.");
            Range = range;
        }
        /// <summary>
        /// The colour text is parsed again only when it differs from the last text seen, starting
        /// from null, so the first call always parses. If parsing fails, the value that TryColour
        /// wrote out is kept, and a notice is shown when a plugin instance exists.
        /// </summary>
        internal Color GetColour()
        {
            if (cached != Colour.Value)
            {
                cached = Colour.Value;
                if (!HudStyle.TryColour(cached, out colour) && Plugin.Instance) { Plugin.Instance.Notice("Invalid marker colour; using warm white"); }
            }
            return colour;
        }
        internal bool InCompassRange(Vector3 origin, Vector3 position)
        {
            // Uses horizontal distance only, from x and z, so height differences are ignored.
            // Turning the compass toggle off returns false at any distance.
            return Compass.Value && NavigationMath.Distance(position.x - origin.x, position.z - origin.z) <= Range.Value;
        }
    }

    internal sealed class MarkerSettings
    {
        /// <summary>
        /// Indexed by the integer MarkerKind value.
        /// </summary>
        private readonly MarkerRule[] rules;
        internal readonly ConfigEntry<float> CompassRange;
        internal readonly ConfigEntry<float> MarkerMinSize;
        internal readonly ConfigEntry<float> MarkerMaxSize;
        /// <summary>
        /// Size is largest up close and smallest at CompassRange and beyond. With min 0.5, max 1.2,
        /// range 300 and distance 150, t is 0.5 and the scale is 0.85. Swapped bounds are sorted
        /// first, and the range floor of 1 rules out division by zero.
        /// </summary>
        internal float IconScale(float distance)
        {
            float min = Mathf.Min(MarkerMinSize.Value, MarkerMaxSize.Value);
            float max = Mathf.Max(MarkerMinSize.Value, MarkerMaxSize.Value);
            return Mathf.Lerp(max, min, Mathf.Clamp01(distance / CompassRange.Value));
        }
        internal MarkerSettings(ConfigFile config, string defaultColour = "#EBD9AD", bool savedCompass = true)
        {
            CompassRange = config.Bind("Display", "CompassRange", 300f,
                new ConfigDescription("Shared maximum horizontal distance in metres for all compass marker categories, including waypoints. Does not limit map visibility.",
                    new AcceptableValueRange<float>(1f, 20000f)));
            MarkerMinSize = config.Bind("Display", "MarkerMinSize", .5f,
                new ConfigDescription("Global compass icon size at the range limit, relative to original size: 0.5 = 50%, 0.1 = 10%. Applies to all categories and waypoint diamonds. If min exceeds max, the two bounds are treated in ascending order.",
                    new AcceptableValueRange<float>(.05f, 5f)));
            MarkerMaxSize = config.Bind("Display", "MarkerMaxSize", 1.2f,
                new ConfigDescription("Global compass icon size up close, relative to original size: 1.2 = 120%, 2 = 200%. Icons scale smoothly using CompassRange. Equal minimum and maximum give a fixed size.",
                    new AcceptableValueRange<float>(.05f, 5f)));
            // Array order must match the MarkerKind enum values, because the indexer uses
            // (int)kind. Every rule shares the single CompassRange entry.
            rules = new[]
            {
                new MarkerRule(config, MarkerKind.Ships, true, true, "yellow", CompassRange),
                new MarkerRule(config, MarkerKind.Carts, true, true, "cyan", CompassRange),
                new MarkerRule(config, MarkerKind.Portals, true, true, "red", CompassRange),
                new MarkerRule(config, MarkerKind.Waypoints, true, true, defaultColour, CompassRange),
                new MarkerRule(config, MarkerKind.SavedPins, true, savedCompass, defaultColour, CompassRange),
                new MarkerRule(config, MarkerKind.Beds, true, true, defaultColour, CompassRange),
                new MarkerRule(config, MarkerKind.Bosses, true, true, defaultColour, CompassRange),
                new MarkerRule(config, MarkerKind.Deaths, true, true, defaultColour, CompassRange),
                new MarkerRule(config, MarkerKind.Players, true, true, defaultColour, CompassRange),
                new MarkerRule(config, MarkerKind.Events, true, true, defaultColour, CompassRange),
                new MarkerRule(config, MarkerKind.Pings, true, true, defaultColour, CompassRange),
                new MarkerRule(config, MarkerKind.Locations, true, true, defaultColour, CompassRange),
                new MarkerRule(config, MarkerKind.OtherPins, true, true, defaultColour, CompassRange),
            };
        }

        /// <summary>
        /// Each key is bound with an empty default and its definition is then removed from the
        /// config.
        /// </summary>
        internal static void RemoveObsoleteSettings(ConfigFile config)
        {
            foreach (string key in new[] { "RouteManager", "AddAtFeet", "AddAtAim" })
            {
                config.Remove(config.Bind("Controls", key, "").Definition);
            }
            config.Remove(config.Bind("Waypoints", "AutomaticArrival", "").Definition);
            config.Remove(config.Bind("Display", "MarkerScale", "").Definition);
            foreach (MarkerKind kind in System.Enum.GetValues(typeof(MarkerKind)))
            {
                // Removes the per-category CompassRange keys; the shared Display/CompassRange
                // setting is used instead.
                config.Remove(config.Bind("Markers - " + kind, "CompassRange", "").Definition);
            }
        }

        /// <summary>
        /// This mod's extra pin types count as saved pins. Other types are grouped by their integer
        /// value, so type 8 falls to OtherPins.
        /// </summary>
        internal static MarkerKind Category(Minimap.PinData pin)
        {
            if (ExtraMapPins.Own(pin.m_type)) { return MarkerKind.SavedPins; }
            switch ((int)pin.m_type)
            {
                case 0: case 1: case 2: case 3: case 6:
                    return MarkerKind.SavedPins;
                case 4: return MarkerKind.Deaths;
                case 5: return MarkerKind.Beds;
                case 9: return MarkerKind.Bosses;
                case 10: return MarkerKind.Players;
                case 7: case 12: return MarkerKind.Pings;
                case 11: case 13: return MarkerKind.Events;
                case 14: case 15: case 16: case 17: return MarkerKind.Locations;
                default: return MarkerKind.OtherPins;
            }
        }
        internal MarkerRule this[MarkerKind kind] { get { return rules[(int)kind]; } }
    }
}
