/*
 * Drives the large map through the Session harness and checks the results. Click invokes a Minimap
 * handler at given map coordinates with the listed keys held, and Run advances simulated time so
 * per-frame updates happen. Assertions then read the route engine, the printed output, files in
 * the session folder and UI objects found by name. Most tests call session.Enter first, so the map
 * and local player exist before any click.
 */
using System.IO;
using System.Linq;
using CarturMapPins;
using CompassWaypointsClock;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Tests;

public class MapTests
{
    /// <summary>
    /// Reads a private Minimap field by name through reflection; the cast throws if the stored
    /// value is not a T.
    /// </summary>
    private static T Field<T>(Minimap map, string name) => (T)AccessTools.Field(typeof(Minimap), name).GetValue(map);

    /// <summary>J4: Ctrl and a double-click on the large map adds "Waypoint 1" there and saves the route file.</summary>
    [Fact]
    public void CtrlDoubleClickAddsAWaypoint()
    {
        using var session = new Session();
        session.Enter();
        // Ctrl plus a double-click at map point (40, 60): the harness holds the listed keys while
        // it calls the handler.
        session.Click(map => map.OnMapDblClick(), 40f, 60f, KeyCode.LeftControl);
        // Assert.Single checks that there is exactly one waypoint and returns it; numbering of
        // generated names starts at 1.
        Waypoint point = Assert.Single(session.Plugin.Engine.Document.Points);
        Assert.Equal("Waypoint 1", point.Name);
        // The waypoint keeps the clicked X and Z, compared to two decimal places.
        Assert.Equal(40f, point.X, 2);
        Assert.Equal(60f, point.Z, 2);
        Assert.Contains("[message] Waypoint added: Waypoint 1", session.Output);
        // A single .cwc file right after the click shows that the route is saved on every add, not
        // only on leaving.
        Assert.Single(Directory.GetFiles(Path.Combine(session.Folder, "CompassWaypointsClock"), "*.cwc"));
    }

    /// <summary>J5: Ctrl and a right-click removes the waypoint within the pin radius; far from any, a notice.</summary>
    [Fact]
    public void CtrlRightClickRemovesTheNearestWaypoint()
    {
        using var session = new Session();
        session.Enter();
        session.Click(map => map.OnMapDblClick(), 40f, 60f, KeyCode.LeftControl);
        // At (300, 300) no waypoint lies within the pin radius, so nothing is removed and only the
        // notice is printed.
        session.Click(map => map.RemovePinUnderPointer(), 300f, 300f, KeyCode.LeftControl);
        Assert.Contains("No waypoint near the cursor", session.Output);
        // At (45, 60) the cursor is 5 units from the waypoint at (40, 60), inside the pin radius,
        // so that waypoint is removed.
        session.Click(map => map.RemovePinUnderPointer(), 45f, 60f, KeyCode.LeftControl);
        Assert.Empty(session.Plugin.Engine.Document.Points);
        Assert.Contains("[message] Waypoint 1 removed", session.Output);
    }

    /// <summary>J12: a ship's marker sits at its projected place on the large map, with its label there only.</summary>
    [Fact]
    public void ShipMarkerIsDrawnAtItsProjectedPlace()
    {
        using var session = new Session();
        session.Enter();
        // The expected anchored position (1060, 490) is what the plugin's projection gives for
        // this world point in the test world. A change to the projection or to the map setup
        // changes these numbers.
        GameWorld.Spawn("VikingShip", new Vector3(100f, 0f, -50f));
        // Ship markers are placed on the large map; Run(.3f) lets the overlay update place the
        // marker before it is read.
        session.Map.m_mode = Minimap.MapMode.Large;
        session.Run(.3f);
        Image marker = Session.Find<Image>("CWC Ships");
        Assert.Equal(1060f, marker.rectTransform.anchoredPosition.x, 2);
        Assert.Equal(490f, marker.rectTransform.anchoredPosition.y, 2);
        // The VikingShip prefab is labelled with its display name, Longship.
        Assert.Equal("Longship", marker.transform.Find("Label").GetComponent<TMP_Text>().text);
        // On the small map the label object is hidden even though the marker exists.
        session.Map.m_mode = Minimap.MapMode.Small;
        session.Run(.3f);
        Assert.False(Session.Shown("Label"));
    }

    /// <summary>J14: the filter panel's map box hides its category's pins, with a notice, and makes them unpickable.</summary>
    [Fact]
    public void FilterBoxHidesACategory()
    {
        using var session = new Session();
        session.Enter();
        // The test relies on pin type Icon1 falling in the SavedPins category, which is the
        // category the toggle below turns off.
        Minimap.PinData pin = session.Map.AddPin(new Vector3(10f, 0f, 10f), Minimap.PinType.Icon1, "cave", true, false);
        session.Map.m_mode = Minimap.MapMode.Large;
        session.Run(.2f);
        // The toggles exist only after the filter panel opens, so the run after the click lets the
        // panel build first.
        Session.Find<Button>("Marker filters").onClick.Invoke();
        session.Run(.2f);
        // Setting isOn raises the toggle's change event, so the config change and its notice
        // happen without a pointer click.
        Session.Find<Toggle>("SavedPins map").isOn = false;
        session.Run(.2f);
        Assert.Contains("[message] SavedPins ShowOnMap: off", session.Output);
        Assert.False(pin.m_uiElement.gameObject.activeSelf);
        // GetClosestPin returns null within 5 units of the pin's own position, so the hidden pin
        // can no longer be picked.
        Assert.Null(session.Map.GetClosestPin(pin.m_pos, 5f));
    }

    /// <summary>J15: the seven types are registered with artwork, follow IconStyle, and the rail selects and hides them.</summary>
    [Fact]
    public void ExtraPinTypesAndTheirRail()
    {
        using var session = new Session();
        session.Enter();
        // Looks up the sprite registered for a numeric pin type; Single throws if the type is
        // registered twice or not at all.
        Sprite Icon(int type) => session.Map.m_icons.Single(s => (int)s.m_name == type).m_icon;
        // Types 40 to 46 are the seven extra types. The default style uses 128-pixel artwork, and
        // IconStyle Integrated switches every one to 64-pixel artwork.
        Assert.All(Enumerable.Range(40, 7), type => Assert.Equal(128, Icon(type).texture.width));
        // Setting the serialized value fires the config change handler, which swaps the registered
        // sprites in place without a restart.
        session.Plugin.Config["MapPins", "IconStyle"].SetSerializedValue("Integrated");
        Assert.All(Enumerable.Range(40, 7), type => Assert.Equal(64, Icon(type).texture.width));
        session.Map.m_mode = Minimap.MapMode.Large;
        session.Run(.2f);
        Session.Find<Button>("Rune").onClick.Invoke();
        // A left click on the Rune button makes type 42 the map's selected pin type.
        Assert.Equal((Minimap.PinType)42, Field<Minimap.PinType>(session.Map, "m_selectedType"));
        // A right click goes through the ExtraPinRightClick component on the same button and
        // clears type 42 in the map's visible-types array.
        Session.Find<ExtraPinRightClick>("Rune").OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Right });
        Assert.False(Field<bool[]>(session.Map, "m_visibleIconTypes")[42]);
    }

    /// <summary>J15: a type that another mod already owns is refused.</summary>
    [Fact]
    public void ATypeAnotherModOwnsIsRefused()
    {
        using var session = new Session();
        // Entering the world directly lets the test add a sprite for type 40 to m_icons before the
        // plugin registers its types during the next Run.
        GameWorld.Enter(1001, 2002);
        Minimap.instance.m_icons.Add(new Minimap.SpriteData { m_name = (Minimap.PinType)40, m_icon = Sprite.Create(new Texture2D(8, 8, TextureFormat.RGBA32, false), new Rect(0, 0, 8, 8), Vector2.zero, 1f) });
        session.Run(.1f);
        // Type 40 is the Ore type; the plugin logs a refusal rather than replacing the sprite that
        // is already there.
        Assert.Contains("Another mod uses CWC pin ID 40; cannot register Ore", session.Output);
    }

    /// <summary>J16: with the map-pins mod loaded, its tint colours the compass marker of a game pin.</summary>
    [Fact]
    public void MapPinsModColoursCompassMarkers()
    {
        // Passing the map-pins plugin type makes Session load it beside this plugin, and startup
        // logs that it was detected.
        using var session = new Session(null, typeof(MapPinsPlugin));
        Assert.Contains("Cartur's Map Pins detected", session.Output);
        session.Enter();
        // The tint for Icon0 is set to opaque red, and the compass marker for a pin of that type
        // must take exactly this colour.
        PinStyles.SetTint(Minimap.PinType.Icon0, new Color(1f, 0f, 0f, 1f));
        session.Map.AddPin(new Vector3(0f, 0f, 30f), Minimap.PinType.Icon0, "", true, false);
        session.Run(.5f);
        Assert.Equal(new Color(1f, 0f, 0f, 1f), Session.Find<Image>("Map pin 0").color);
    }

    /// <summary>Controls: each block reason, Alt or Shift cancelling the chord, the hint's 3 s throttle, disabled waypoints.</summary>
    [Fact]
    public void ControlsBlockCancelAndThrottle()
    {
        using var session = new Session();
        session.Enter();
        // Each entry pairs a setter for one blocking condition with the reason text the block
        // notice must contain.
        Player player = Player.m_localPlayer;
        (System.Action<bool> Set, string Reason)[] blocks =
        {
            (on => GameWorld.Focus(on), "text field has focus"), (on => player.m_dead = on, "player is dead"),
            (on => player.m_teleporting = on, "teleport in progress"), (on => player.m_cutscene = on, "cutscene or sleep in progress"),
            (on => TextInput.m_visible = on, "text entry is open"), (on => UnifiedPopup.m_visible = on, "popup is open"),
            (on => Console.m_visible = on, "console is open"), (on => Menu.m_visible = on, "menu is open"),
            (on => StoreGui.m_visible = on, "store is open"), (on => InventoryGui.m_visible = on, "inventory is open"),
            (on => Chat.instance.m_focus = on, "chat has focus"),
        };
        // Each condition is on only around a single Ctrl double-click, so every click is blocked
        // for exactly one reason.
        foreach (var block in blocks)
        {
            block.Set(true);
            session.Click(map => map.OnMapDblClick(), 40f, 60f, KeyCode.LeftControl);
            block.Set(false);
            Assert.Contains("[message] Waypoint input blocked: " + block.Reason, session.Output);
        }
        var pins = Field<System.Collections.IList>(session.Map, "m_pins");
        // Each blocked click still left one ordinary map pin, so the pin count equals the number
        // of blocks while no waypoint was added.
        Assert.Equal(blocks.Length, pins.Count);
        // Right Ctrl together with Alt or Shift does not count as the chord. No waypoint is made,
        // each click adds another ordinary pin, and the "Ctrl only" notice is shown.
        foreach (KeyCode other in new[] { KeyCode.RightAlt, KeyCode.LeftShift })
            session.Click(map => map.OnMapDblClick(), 40f, 60f, KeyCode.RightControl, other);
        Assert.Empty(session.Plugin.Engine.Document.Points);
        Assert.Equal(blocks.Length + 2, pins.Count);
        Assert.Contains("[message] Waypoint input blocked: use Ctrl only over the large map", session.Output);
        // A Ctrl single left-click shows the double-click hint. The second click within 3 s is
        // throttled, and after 3.2 s the third click shows the hint again, which gives two hints
        // in all.
        session.Click(map => map.OnMapLeftClick(), 40f, 60f, KeyCode.LeftControl);
        session.Click(map => map.OnMapLeftClick(), 40f, 60f, KeyCode.LeftControl);
        session.Run(3.2f);
        session.Click(map => map.OnMapLeftClick(), 40f, 60f, KeyCode.LeftControl);
        // Splitting on the message and subtracting one counts how many times it was printed.
        Assert.Equal(2, session.Output.Split("[message] Hold Ctrl and double-left-click to add a waypoint").Length - 1);
        // With waypoints disabled, the Ctrl double-click gives the disabled notice instead of
        // adding a waypoint.
        session.Plugin.EnableWaypoints.Value = false;
        session.Click(map => map.OnMapDblClick(), 40f, 60f, KeyCode.LeftControl);
        Assert.Contains("[message] Waypoints disabled in config", session.Output);
    }
}
