using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace CompassWaypointsClock
{
    internal sealed class MarkerRule
    {
        internal readonly ConfigEntry<bool> Map, Compass;
        internal readonly ConfigEntry<string> Colour;
        internal readonly ConfigEntry<float> Range;
        private string cached;
        private Color colour;

        internal MarkerRule(ConfigFile config, MarkerKind kind, bool map, bool compass, string defaultColour, ConfigEntry<float> range)
        {
            string section = "Markers - " + kind;
            Map = config.Bind(section, "ShowOnMap", map, "Show this category on the map. This changes visibility, never deletes objects or saved pins.");
            Compass = config.Bind(section, "ShowOnCompass", compass, "Show this category on the compass independently of its map filter.");
            Colour = config.Bind(section, "Color", defaultColour, "Hex RGB/RGBA or a colour name, such as yellow, cyan, gold or red. Applies to map icons, labels and compass markers.");
            Range = range;
        }

        internal Color GetColour()
        {
            // The colour is only reparsed when the config text changes, so a bad value gives one
            // notice per edit rather than one per frame.
            if (cached != Colour.Value)
            {
                cached = Colour.Value;
                if (!HudStyle.TryColour(cached, out colour) && Plugin.Instance)
                    Plugin.Instance.Notice("Invalid marker colour; using warm white");
            }
            return colour;
        }

        /// <summary>
        /// Range is measured on the horizontal plane only (x and z), so height differences never
        /// hide a marker.
        /// </summary>
        internal bool InCompassRange(Vector3 origin, Vector3 position)
            => Compass.Value && NavigationMath.Distance(position.x - origin.x, position.z - origin.z) <= Range.Value;
    }

    internal sealed class MarkerSettings
    {
        private readonly MarkerRule[] rules;
        internal readonly ConfigEntry<float> CompassRange;
        internal readonly ConfigEntry<float> MarkerMinSize;
        internal readonly ConfigEntry<float> MarkerMaxSize;
        /// <summary>
        /// Size shrinks linearly with distance, from the larger bound up close to the smaller at
        /// CompassRange. Example: min 0.5, max 1.2, range 300, distance 150 gives 0.85.
        /// </summary>
        internal float IconScale(float distance)
        {
            // Ordering the bounds here means swapped settings still give a shrinking icon.
            float near = Mathf.Min(MarkerMinSize.Value, MarkerMaxSize.Value);
            float far = Mathf.Max(MarkerMinSize.Value, MarkerMaxSize.Value);
            // CompassRange is held at 1 or above by its acceptable range, so this division never
            // divides by zero.
            return Mathf.Lerp(far, near, Mathf.Clamp01(distance / CompassRange.Value));
        }

        internal MarkerSettings(ConfigFile config, string defaultColour = "#EBD9AD", bool savedCompass = true)
        {
            CompassRange = config.Bind("Display", "CompassRange", 300f, new ConfigDescription("Shared maximum horizontal distance in metres for all compass marker categories, including waypoints. Does not limit map visibility.", new AcceptableValueRange<float>(1f, 20000f)));
            MarkerMinSize = config.Bind("Display", "MarkerMinSize", 0.5f, new ConfigDescription("Global compass icon size at the range limit, relative to original size: 0.5 = 50%, 0.1 = 10%. Applies to all categories and waypoint diamonds. If min exceeds max, the two bounds are treated in ascending order.", new AcceptableValueRange<float>(0.05f, 5f)));
            MarkerMaxSize = config.Bind("Display", "MarkerMaxSize", 1.2f, new ConfigDescription("Global compass icon size up close, relative to original size: 1.2 = 120%, 2 = 200%. Icons scale smoothly using CompassRange. Equal minimum and maximum give a fixed size.", new AcceptableValueRange<float>(0.05f, 5f)));
            // The indexer reads this array by the enum's integer value, so the entries must stay
            // in MarkerKind declaration order.
            rules = new[] {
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
                new MarkerRule(config, MarkerKind.OtherPins, true, true, defaultColour, CompassRange)
            };
        }

        /// <summary>
        /// Binding each old key first gives a definition that Remove can drop, which clears the
        /// stale entries from the config file.
        /// </summary>
        internal static void RemoveObsoleteSettings(ConfigFile config)
        {
            foreach (string key in new[] { "RouteManager", "AddAtFeet", "AddAtAim" })
                config.Remove(config.Bind("Controls", key, "", null).Definition);
            config.Remove(config.Bind("Waypoints", "AutomaticArrival", "", null).Definition);
            config.Remove(config.Bind("Display", "MarkerScale", "", null).Definition);
            foreach (MarkerKind kind in Enum.GetValues(typeof(MarkerKind)))
                config.Remove(config.Bind("Markers - " + kind, "CompassRange", "", null).Definition);
        }

        /// <summary>
        /// Pin types are matched by their integer values; any type not listed here falls into
        /// OtherPins.
        /// </summary>
        internal static MarkerKind Category(Minimap.PinData pin)
        {
            switch ((int)pin.m_type)
            {
                case 0: case 1: case 2: case 3: case 6: return MarkerKind.SavedPins;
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
        /// <summary>
        /// Valid only for kinds whose value lies within the rules array.
        /// </summary>
        internal MarkerRule this[MarkerKind kind] => rules[(int)kind];
    }
}
