using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests;

public class HudTests
{
    private static string Text(string name) => Session.Find<TMP_Text>(name).text;

    /// <summary>J2: the heading follows the camera, or the player with CameraHeading off; the bearings sit at 3 px a degree.</summary>
    [Fact]
    public void CompassReadsTheHeading()
    {
        using var session = new Session();
        session.Enter();
        Utils.GetMainCamera().transform.eulerAngles = new Vector3(0f, 90f, 0f);
        Player.m_localPlayer.transform.eulerAngles = new Vector3(0f, 200f, 0f);
        session.Run(.2f);
        Assert.Equal("090°", Text("Heading"));
        Assert.Equal(new Vector2(-270f, 0f), Session.Find<TMP_Text>("Bearing0").rectTransform.anchoredPosition);
        session.Plugin.CameraHeading.Value = false;
        session.Run(.2f);
        Assert.Equal("200°", Text("Heading"));
        Player.m_localPlayer.m_dead = true;
        session.Run(.2f);
        Assert.False(Session.Shown("Heading"));
    }

    /// <summary>J3: the clock from the day fraction, 24 h and 12 h.</summary>
    [Fact]
    public void ClockShowsTheTimeOfDay()
    {
        using var session = new Session();
        session.Enter();
        EnvMan.instance.m_dayFraction = .5f;
        session.Run(.2f);
        Assert.Equal("12:00", Text("Time"));
        session.Plugin.TwelveHour.Value = true;
        session.Run(.2f);
        Assert.Equal("12:00 pm", Text("Time"));
    }

    /// <summary>J6: the first unvisited waypoint is the target, labelled with the way to turn and its distance; one behind the player sits at the compass edge with an arrow.</summary>
    [Fact]
    public void TargetLabelPointsTheWay()
    {
        using var session = new Session();
        session.Enter();
        session.Click(map => map.OnMapDblClick(), 100f, 100f, KeyCode.LeftControl);
        session.Map.m_mode = Minimap.MapMode.Small;
        session.Run(.5f);
        Assert.Equal("› Next Waypoint · 141 m", Text("Destination"));
        Assert.Equal(new Vector2(135f, -13f), Session.Find<Image>("Next waypoint diamond").rectTransform.anchoredPosition);
        Player.m_localPlayer.transform.position = new Vector3(200f, 0f, 200f);
        session.Run(.5f);
        Assert.Equal("‹ Next Waypoint · 141 m", Text("Destination"));
        Assert.Equal("‹", Text("Waypoint bearing"));
        Assert.Equal(new Vector2(-270f, -13f), Session.Find<TMP_Text>("Waypoint bearing").rectTransform.anchoredPosition);
        Assert.False(Session.Shown("Next waypoint diamond"));
    }

    /// <summary>J13: of 20 pins in range, the 16 nearest are on the compass, sized by distance.</summary>
    [Fact]
    public void CompassShowsTheSixteenNearestPins()
    {
        using var session = new Session();
        session.Enter();
        for (int i = 1; i <= 20; i++) session.Map.AddPin(new Vector3(0f, 0f, i * 10f), Minimap.PinType.Icon0, "", true, false);
        session.Run(.5f);
        Image[] shown = Object.FindObjectsByType<Image>(FindObjectsSortMode.None).Where(i => i.name.StartsWith("Map pin") && i.gameObject.activeInHierarchy).ToArray();
        Assert.Equal(16, shown.Length);
        Assert.Equal(18f * (1.2f - .7f * 160f / 300f), shown.Min(i => i.rectTransform.sizeDelta.x), 3);
    }

    /// <summary>J17: a setting changed while playing takes effect in the next frames; a bad colour gives its notice.</summary>
    [Fact]
    public void LiveSettingsTakeEffect()
    {
        using var session = new Session();
        session.Enter();
        session.Run(.2f);
        session.Plugin.Config["Display", "CompassColor"].SetSerializedValue("cyan");
        session.Run(.2f);
        Assert.Equal(new Color(0f, 1f, 1f, 1f), Session.Find<TMP_Text>("Heading").color);
        session.Plugin.Config["Display", "CompassColor"].SetSerializedValue("nope");
        session.Plugin.Config["Display", "ShowCompass"].SetSerializedValue("false");
        session.Run(.2f);
        Assert.Contains("[message] Invalid CompassColor; using default warm white", session.Output);
        Assert.False(Session.Shown("Heading"));
        Assert.Equal("12:00", Text("Time"));
    }
}
