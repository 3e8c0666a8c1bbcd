/*
 * Feeds the plugin's object tracker from game hooks. After each Ship, Vagon or TeleportWorld
 * Awake, the new component is passed to Observe. After a destroyed ZDO is handled, its id is
 * passed to Forget. Both hooks do nothing until the plugin instance and its tracker exist.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CompassWaypointsClock;

[HarmonyPatch]
internal static class DiscoverTrackedObject
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (Type type in new Type[] { typeof(Ship), typeof(Vagon), typeof(TeleportWorld) })
            yield return AccessTools.Method(type, "Awake");
    }

    private static void Postfix(Component __instance)
    {
        var plugin = Plugin.Instance;
        if (plugin && plugin.Tracker != null)
        {
            // An exception from Observe becomes a player notice instead of escaping into the
            // game's Awake.
            try { plugin.Tracker.Observe(__instance); }
            catch (Exception e) { plugin.Notice("Object discovery failed: " + e.Message); }
        }
    }
}

[HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
internal static class RemoveDestroyedTrackedObject
{
    private static void Postfix(ZDOID uid)
    {
        var plugin = Plugin.Instance;
        if (plugin && plugin.Tracker != null) plugin.Tracker.Forget(uid);
    }
}
