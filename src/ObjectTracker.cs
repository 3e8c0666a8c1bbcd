/*
 * Keeps a per-world, per-character record of ships, carts and portals keyed by network id, so they
 * can be shown where last seen after they unload. Begin loads the saved cache and observes objects
 * already in the scene, while Observe and Upsert add or refresh entries. Tick, at most every 0.25
 * seconds, copies live positions and names into the records and tries a save every 15 seconds, and
 * End flushes and clears. A read or write failure switches to read-only so the files on disk stay
 * untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CompassWaypointsClock
{
    /// <summary>
    /// Live is the loaded game component, if any, and LastSeen means the position comes from an
    /// earlier sighting or the cache.
    /// </summary>
    internal sealed class TrackedObject { internal TrackedRecord Record; internal Component Live; internal string Key; internal bool LastSeen = true; }

    internal sealed class ObjectTracker
    {
        private readonly Plugin plugin;
        private long world, character;
        private string path; private bool dirty, readOnly, limitWarned;
        private float nextUpdate, nextSave;
        internal readonly Dictionary<ZDOID, TrackedObject> Objects = new Dictionary<ZDOID, TrackedObject>();

        internal ObjectTracker(Plugin owner) => plugin = owner;

        internal void Begin(long w, long c)
        {
            // End flushes the previous session first; with a zero world or character, tracking
            // stays off because the other methods check world.
            End(); world = w; character = c; if (w == 0 || c == 0) return;
            // Each id is written as 16 hex digits, giving every world and character pair its own
            // file.
            path = Path.Combine(BepInEx.Paths.ConfigPath, "CompassWaypointsClock", w.ToString("X16") + "-" + c.ToString("X16") + ".objects");
            try
            {
                bool recovered;
                var document = TrackedStore.Load(path, w, c, out recovered);
                foreach (var record in document.Records) Objects[record.Uid] = new TrackedObject { Record = record, Key = record.User + ":" + record.Id };
                if (recovered) plugin.Notice("Recovered tracked-object backup; damaged cache preserved");
            }
            catch (Exception e)
            {
                readOnly = true;
                plugin.Notice("Tracked-object cache could not be read; keeping its files untouched. Loaded objects still display. " + e.Message);
            }
            // Objects already loaded when tracking starts are picked up here.
            foreach (var ship in UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None)) Observe(ship);
            foreach (var cart in UnityEngine.Object.FindObjectsByType<Vagon>(FindObjectsSortMode.None)) Observe(cart);
            foreach (var portal in UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None)) Observe(portal);
        }

        internal void Observe(Component component)
        {
            if (world == 0 || !component) return; var view = component.GetComponent<ZNetView>(); if (!view) return;
            var zdo = view.GetZDO(); if (zdo == null || zdo.m_uid == ZDOID.None) return;
            // Anything neither a Ship nor a Vagon is treated as a portal.
            MarkerKind kind = component is Ship ? MarkerKind.Ships : component is Vagon ? MarkerKind.Carts : MarkerKind.Portals;
            string name = Name(component, kind);
            Upsert(zdo.m_uid, zdo.GetPrefab(), kind, name, component.transform.position, component);
        }

        internal void Upsert(ZDOID id, int prefab, MarkerKind kind, string name, Vector3 position, Component live)
        {
            TrackedObject tracked;
            if (!Objects.TryGetValue(id, out tracked))
            {
                if (Objects.Count >= TrackedStore.Limit)
                {
                    // The limit notice is shown once per session.
                    if (!limitWarned) { plugin.Notice("Tracked-object limit reached; existing markers retained"); limitWarned = true; }
                    return;
                }
                var record = new TrackedRecord { User = id.UserID, Id = id.ID, Prefab = prefab, Kind = (int)kind, Name = NavigationMath.Clean(name), Position = position };
                // The record alone goes through the store's validation, using 1 for world and
                // character, before it is added.
                TrackedStore.Validate(new TrackedDocument { World = 1, Character = 1, Records = new[] { record } }, 1, 1);
                tracked = new TrackedObject { Record = record, Key = id.UserID + ":" + id.ID };
                Objects.Add(id, tracked);
                dirty = true;
            }
            else if (tracked.Record.Prefab != prefab)
            {
                // A different prefab under the same id is a different object, so the old entry is
                // dropped and the id is added again as new.
                Forget(id);
                Upsert(id, prefab, kind, name, position, live);
                return;
            }
            tracked.Live = live; tracked.LastSeen = !live;
        }

        private static string Name(Component component, MarkerKind kind)
        {
            if (kind == MarkerKind.Portals)
            {
                var text = ((TeleportWorld)component).GetText();
                return string.IsNullOrWhiteSpace(text) ? "Portal" : NavigationMath.Clean(text);
            }
            if (kind == MarkerKind.Carts) return "Cart";
            string prefab = Utils.GetPrefabName(component.gameObject);
            switch (prefab)
            {
                case "VikingShip": return "Longship";
                case "Karve": return "Karve";
                case "Raft": return "Raft";
                case "Drakkar": return "Drakkar";
                default: return NavigationMath.Clean(prefab);
            }
        }

        internal void Tick()
        {
            if (world == 0 || Time.unscaledTime < nextUpdate) return; nextUpdate = Time.unscaledTime + 0.25f;
            foreach (var value in Objects.Values)
            {
                // Unity's bool test is false for a destroyed component, so unloaded objects become
                // last seen here.
                value.LastSeen = !value.Live;
                if (value.LastSeen) continue;
                var position = value.Live.transform.position;
                string name = Name(value.Live, (MarkerKind)value.Record.Kind);
                // A record changes only when the object moves more than 0.1 units (0.01 squared)
                // or its name changes, which keeps saves rare.
                if ((position - value.Record.Position).sqrMagnitude > 0.01f || value.Record.Name != name)
                {
                    value.Record.Position = position; value.Record.Name = name; dirty = true;
                }
            }
            if (Time.unscaledTime >= nextSave)
            {
                nextSave = Time.unscaledTime + 15f;
                Flush();
            }
        }

        internal void Forget(ZDOID id)
        {
            if (Objects.Remove(id))
                dirty = true;
        }

        private void Flush()
        {
            // Nothing is written when nothing has changed, after a failure, or while no world is
            // set.
            if (!dirty || readOnly || world == 0) return;
            try
            {
                var records = new List<TrackedRecord>();
                foreach (var value in Objects.Values) records.Add(value.Record);
                TrackedStore.Save(path, new TrackedDocument { World = world, Character = character, Records = records.ToArray() });
                dirty = false;
            }
            catch (Exception e) { readOnly = true; plugin.Notice("Could not save tracked objects; previous cache preserved. " + e.Message); }
        }

        internal void End()
        {
            Flush();
            // With the timers reset to zero, the next session's first Tick updates and saves at
            // once.
            Objects.Clear(); world = character = 0; dirty = readOnly = limitWarned = false; nextUpdate = nextSave = 0f;
        }
    }
}
