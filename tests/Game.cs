using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Drives the demo scene as the example does: build it, run frames, type commands.</summary>
internal static class Game
{
    public static readonly List<string> Log = new List<string>();

    static Game() { Application.logMessageReceived += (message, stack, type) => Log.Add(type + ": " + message); }

    public static PetController Pet => PetController.instance;
    public static PetLogic Logic => Pet.Logic;
    public static S_FirstPersonController Player => S_FirstPersonController.instance;
    public static S_PlatformLogic Floor => UnityEngine.Object.FindFirstObjectByType<S_PlatformLogic>();

    /// <summary>Loads a scene with Random and the pet's draws seeded; setup runs before the pet's Start.</summary>
    public static void Start(string scene = DemoScenes.Demo, int seed = 1, Action setup = null)
    {
        EngineHost.Reset();
        Log.Clear();
        UnityEngine.Random.InitState(seed);
        DemoScenes.Register();
        EngineHost.LoadScene(scene);
        if (Pet != null) { DemoScenes.Set(Pet, "useRandomSeed", true); DemoScenes.Set(Pet, "randomSeed", seed); }
        setup?.Invoke();
        Do("wait 0.1");
    }

    /// <summary>Starts the demo with the first seed whose first need is the one asked for.</summary>
    public static void StartWithNeed(PetLogic.Need need, Action setup = null)
    {
        for (int seed = 1; ; seed++)
        {
            Start(seed: seed, setup: setup);
            if (Logic.ActiveNeed == need) return;
        }
    }

    /// <summary>Types commands; a script exception logged on the way fails the test.</summary>
    public static void Do(params string[] lines)
    {
        foreach (string line in lines) Program.Run(line);
        string failure = Log.FirstOrDefault(l => l.StartsWith("Exception"));
        Assert.True(failure == null, failure);
    }

    public static void Wait(float seconds) => Do(string.Format(CultureInfo.InvariantCulture, "wait {0}", seconds));

    /// <summary>Runs frames until the condition holds, failing after the given seconds.</summary>
    public static void WaitUntil(Func<bool> condition, float seconds = 30f)
    {
        for (int frame = 0; frame < seconds * 60f && !condition(); frame++) Do("wait 0.0166");
        Assert.True(condition(), "condition not met in " + seconds + " s");
    }

    public static string Screen => Program.Show();

    public static S_Platform Tile(int row, int column) => S_PlatformGridController.Instance.GetPlatform(row, column).GetComponent<S_Platform>();

    public static T Field<T>(object target, string name) =>
        (T)(DemoScenes.FieldOf(target.GetType(), name) ?? throw new MissingFieldException(name)).GetValue(target);

    /// <summary>Puts the player's feet at a point (the host moving the body).</summary>
    public static void Teleport(Vector3 feet) => Player.transform.position = feet;

    /// <summary>Turns and pitches the camera toward a point with the mouse.</summary>
    public static void LookAt(Vector3 point)
    {
        Transform eye = Player.PlayerCamera.transform;
        Vector3 d = point - eye.position;
        float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        float pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
        float dx = Mathf.DeltaAngle(Player.transform.eulerAngles.y, yaw) / 0.1f;
        float dy = -(pitch - Mathf.DeltaAngle(0f, eye.localEulerAngles.x)) / 0.1f;
        Do(string.Format(CultureInfo.InvariantCulture, "mouse {0} {1}", dx, dy));
    }

    /// <summary>The debug panel's button that answers the pet's need.</summary>
    public static string RightButton(PetLogic.Need need) => need == PetLogic.Need.Hunger ? "ALIMENTAR" : need == PetLogic.Need.Boredom ? "JUGAR" : "DORMIR";
    public static string WrongButton(PetLogic.Need need) => need == PetLogic.Need.Hunger ? "JUGAR" : "ALIMENTAR";
}
