/*
 * Exposes the waypoint route to other code and lets it add waypoints, both only while the plugin
 * instance exists, is active and has waypoints enabled.
 */
using System.Linq;
using UnityEngine;

namespace CompassWaypointsClock
{
    public static class NavigationApi
    {
        public const int ApiVersion = 1;
        public static bool IsReady => Plugin.Instance && Plugin.Instance.Active && Plugin.Instance.EnableWaypoints.Value;
        /// <summary>
        /// Each point is passed through Copy before it is returned; when not ready the result is an
        /// empty array.
        /// </summary>
        public static Waypoint[] GetRoute() => !IsReady ? new Waypoint[0] : Plugin.Instance.Engine.Document.Points.ConvertAll(p => p.Copy()).ToArray();
        public static bool TryAppend(string label, Vector3 position, bool checkHeight)
        {
            if (!IsReady) return false;
            var plugin = Plugin.Instance;
            var point = new Waypoint { Name = NavigationMath.Clean(label), X = position.x, Y = position.y, Z = position.z, CheckHeight = checkHeight };
            if (string.IsNullOrEmpty(point.Name) || !plugin.Engine.Add(point, plugin.Now)) return false;
            plugin.Commit();
            // Active is checked again after Commit, and if it is false by then, the call returns
            // false with no notice even though Add succeeded.
            if (!plugin.Active) return false;
            plugin.Notice("Waypoint added: " + point.Name);
            return true;
        }
    }
}
