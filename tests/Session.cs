// Test helper: loads the plugin as the mod loader does, runs it in the game world from stubs/, and
// keeps what it prints (log, messages, sounds).
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using CompassWaypointsClock;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

internal sealed class Session : IDisposable
{
    internal readonly string Folder = Directory.CreateTempSubdirectory("cwc-tests").FullName;
    private readonly StringWriter output = new StringWriter();
    private readonly TextWriter console = System.Console.Out;
    internal Plugin Plugin;

    /// <summary>The config folder is made (and the .cfg written, if given) before the plugin loads.</summary>
    internal Session(string cfg = null, params Type[] mods)
    {
        System.Console.SetOut(output);
        Paths.ConfigPath = Folder;
        if (cfg != null) File.WriteAllText(Path.Combine(Folder, Plugin.Id + ".cfg"), cfg);
        foreach (Type mod in mods) Chainloader.Load(mod);
        Plugin = (Plugin)Chainloader.Load(typeof(Plugin));
    }

    internal string Output => output.ToString();
    internal Minimap Map => Minimap.instance;

    internal void Enter(long world = 1001, long character = 2002)
    {
        GameWorld.Enter(world, character);
        PlayerLoop.Frame(.1f);
    }

    internal void Run(float seconds)
    {
        for (int i = 0; i < Math.Round(seconds / .1f); i++) PlayerLoop.Frame(.1f);
    }

    /// <summary>The player's hands on the large map: keys held, pointer at a world point, then one map handler.</summary>
    internal void Click(Action<Minimap> handler, float x, float z, params KeyCode[] keys)
    {
        Map.m_mode = Minimap.MapMode.Large;
        ZInput.m_held.Clear();
        ZInput.m_held.UnionWith(keys);
        ZInput.pointerPosition = Map.WorldToScreenPoint(new Vector3(x, 0f, z));
        handler(Map);
    }

    internal static T Find<T>(string name) where T : Component
        => Object.FindObjectsByType<T>(FindObjectsSortMode.None).First(c => c.gameObject.name == name && c.gameObject.activeInHierarchy);

    internal static bool Shown(string name)
        => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Any(t => t.gameObject.name == name && t.gameObject.activeInHierarchy);

    public void Dispose()
    {
        if (Plugin) Object.Destroy(Plugin.gameObject);
        GameWorld.Leave();
        foreach (GameObject root in PlayerLoop.Roots) Object.Destroy(root);
        Chainloader.PluginInfos.Clear();
        System.Console.SetOut(console);
        Directory.Delete(Folder, true);
    }
}
