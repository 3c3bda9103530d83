/*
 * Unit tests for single scene components built directly on new GameObjects. Private serialized
 * fields are set through Player.Serialize, and Unity messages such as Update and OnGUI are sent by
 * hand with Send. The assembly attribute turns off test parallelization for the whole assembly,
 * because tests here and in the other classes share static state such as RenderSettings,
 * Application.persistentDataPath, Console output and the SystemConfig selections.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SceneComponentTests
{
    [Fact]
    public void SunColourFollowsTheSunsHeight()
    {
        var go = new GameObject("Sun");
        var light = go.AddComponent<Light>();
        var sun = go.AddComponent<FastSky_Sun_Color>();
        Color day = new Color(1f, 1f, 0.75f), evening = new Color(1f, 0.5f, 0.25f);
        Player.Serialize(sun, "dayColour", day);
        Player.Serialize(sun, "eveningColour", evening);

        // Facing straight down puts the sun overhead: intensity 5, the day colour and ambient
        // intensity 1, each float compared to 3 decimal places.
        go.transform.forward = new Vector3(0f, -1f, 0f);
        sun.Send("Update");
        Assert.Equal(5f, light.intensity, 3);
        Assert.Equal(day, light.color);
        Assert.Equal(1f, RenderSettings.ambientIntensity, 3);

        // A horizontal direction gives the evening colour.
        go.transform.forward = new Vector3(1f, 0f, 0f);
        sun.Send("Update");
        Assert.Equal(evening, light.color);

        // Facing straight up gives the lowest values: intensity 0.1 and ambient intensity 2.5.
        go.transform.forward = new Vector3(0f, 1f, 0f);
        sun.Send("Update");
        Assert.Equal(0.1f, light.intensity, 3);
        Assert.Equal(2.5f, RenderSettings.ambientIntensity, 3);
    }

    [Fact]
    public void TerrainTreesAreHiddenWhileEnabledInactiveTerrainsToo()
    {
        var active = new GameObject("Terrain").AddComponent<Terrain>();
        var hiddenObject = new GameObject("Hidden Terrain");
        hiddenObject.SetActive(false);
        // The terrain is added to an object that is already inactive, to show the toggle reaches
        // terrains on inactive objects too.
        var inactive = hiddenObject.AddComponent<Terrain>();

        var toggle = new GameObject("Toggle").AddComponent<TerrainTreeToggle>();
        // Adding the toggle is enough to turn trees off and set fog density to 0.0001, with no
        // message sent by hand.
        Assert.False(active.drawTreesAndFoliage);
        Assert.False(inactive.drawTreesAndFoliage);
        Assert.Equal(0.0001f, RenderSettings.fogDensity);

        // Disabling the toggle turns trees back on for both terrains and sets fog density to
        // 0.0005.
        toggle.enabled = false;
        Assert.True(active.drawTreesAndFoliage);
        Assert.True(inactive.drawTreesAndFoliage);
        Assert.Equal(0.0005f, RenderSettings.fogDensity);
    }

    [Fact]
    public void DebugTexturesAreDrawnAtTheRightEdge()
    {
        var drawing = new GameObject("Debug").AddComponent<SimpleTextureDrawing>();
        drawing.aMaterial = new Material();
        drawing.aTextures = new[] { new RenderTexture(), new RenderTexture() };
        // Cleared so that only draws from this OnGUI call are compared.
        Graphics.Drawn.Clear();

        // OnGUI is sent with a repaint event as the current event.
        Event.current = new Event { type = EventType.Repaint };
        drawing.Send("OnGUI");

        // Textures are drawn 300 by 300 at the right edge, the first at y -2 and the next 304
        // pixels lower, at 302.
        Assert.Equal(new[]
        {
            (new Rect(Screen.width - 300, -2, 300, 300), (Texture)drawing.aTextures[0], drawing.aMaterial),
            (new Rect(Screen.width - 300, 302, 300, 300), drawing.aTextures[1], drawing.aMaterial),
        }, Graphics.Drawn);
    }

    [Fact]
    public void AnnotationsSortByIdThenHeadline()
    {
        SceneAnnotation Note(int id, string headline)
        {
            var note = new GameObject(headline).AddComponent<SceneAnnotation>();
            note.id = id;
            note.headline = headline;
            return note;
        }
        var b1 = Note(1, "b");
        var a2 = Note(2, "a");
        var a1 = Note(1, "a");
        // Added out of order, with equal ids and with equal headlines, so the expected order
        // proves id is compared first and headline second.
        var notes = new List<SceneAnnotation> { a2, b1, a1 };

        notes.Sort();

        Assert.Equal(new[] { a1, b1, a2 }, notes);
    }
}
