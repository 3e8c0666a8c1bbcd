/*
 * Turns a colour setting into a Unity Color: a few names map to hex codes, bare hex gets a '#',
 * and anything Unity cannot parse falls back to the default while returning false.
 */
using System;
using System.Linq;
using UnityEngine;

namespace CompassWaypointsClock
{
    internal static class HudStyle
    {
        internal static readonly Color DefaultColour = new Color(0.92156863f, 0.8509804f, 0.6784314f, 1f);

        internal static bool TryColour(string value, out Color colour)
        {
            string text = (value ?? "").Trim().ToLowerInvariant();
            if (text == "gold") text = "#D4AF37";
            else if (text == "amber") text = "#FFBF00";
            else if (text == "ivory") text = "#FFFFF0";
            else if (text == "warmwhite" || text == "warm white") text = "#EBD9AD";
            else if (text == "gray") text = "grey";
            else if (text == "transparent") text = "#00000000";
            // Only 3, 4, 6 or 8 hex digits are prefixed, so "ffbf00" parses like "#FFBF00" and
            // names such as "grey" go to Unity's parser unchanged.
            if ((text.Length == 3 || text.Length == 4 || text.Length == 6 || text.Length == 8) && text.All(Uri.IsHexDigit))
                text = "#" + text;
            if (ColorUtility.TryParseHtmlString(text, out colour)) return true;
            colour = DefaultColour;
            return false;
        }
    }
}
