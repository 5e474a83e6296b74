/*
 * Loads the menu scene and checks that space switches to the demo scene with a pet present, while
 * a scene name that does not exist leaves the menu active and logs an error that names it.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The title screen, through the menu scene as the example runs it.</summary>
public class TitleScreenTests
{
    [Fact]
    public void TitleScreenSpaceLoadsTheDemoAndAnUnknownSceneStays()
    {
        Game.Start(DemoScenes.Menu);
        Game.Do("press space");
        Assert.Equal(DemoScenes.Demo, EngineHost.ActiveScene);
        Assert.NotNull(Game.Pet);

        Game.Start(DemoScenes.Menu);
        DemoScenes.Set(Object.FindFirstObjectByType<S_LoadSceneOnSpace>(), "sceneName", "Nivel 9");
        Game.Do("press space");
        Assert.Equal(DemoScenes.Menu, EngineHost.ActiveScene);
        Assert.Contains(Game.Log, l => l.StartsWith("Error") && l.Contains("Nivel 9"));
    }
}
