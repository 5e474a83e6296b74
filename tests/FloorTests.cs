/*
 * Drives whole-game scenarios through the Game harness and checks the pet's retaliation waves, the
 * floor's test routines and play paths, single platforms, the 5×5 grid, the mood-driven
 * atmosphere, the light switch and the GDT_Utils helpers. Each test starts a fresh game with
 * Game.Start or Game.StartWithNeed, moves simulated time on with Game.Do, Game.Wait and
 * Game.WaitUntil, and reads tile state through the small static helpers at the top. Tiles are
 * addressed as (row, column) tuples drawn from Cells, and the player starts on tile (3, 2), at
 * world x 0, z 2. Wave colours are checked with Assert.Equal against the Warning and Refuge
 * constants, so those must track the game's own tints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;
using static GDT_Utils;

/// <summary>Retaliation waves, floor routines, platforms, grid, atmosphere and helpers.</summary>
public class FloorTests
{
    /// <summary>
    /// The emission tints a retaliation wave gives warned tiles and the refuge tile; Lit results
    /// are compared against these with Assert.Equal.
    /// </summary>
    static readonly Color Warning = new Color(1f, 0.2f, 0.05f), Refuge = new Color(0.15f, 0.8f, 0.35f);
    /// <summary>
    /// All 25 tiles in row-major order, so index 7 is (1, 2); the sweep test compares rise order
    /// directly against this sequence.
    /// </summary>
    static readonly (int r, int c)[] Cells = Enumerable.Range(0, 25).Select(i => (i / 5, i % 5)).ToArray();
    static S_Platform T((int r, int c) p) => Game.Tile(p.r, p.c);
    /// <summary>
    /// Emission read through Program.Emission; a tile whose light is off reads black, as the
    /// platform test checks.
    /// </summary>
    static Color Lit((int r, int c) p) => Program.Emission(T(p));
    /// <summary>
    /// Evaluated anew on every read, so it can serve as a WaitUntil condition.
    /// </summary>
    static bool AnyLit => Cells.Any(p => T(p).IsLightOn);
    static ParticleSystem Steam(S_Platform tile) => tile.GetComponentInChildren<ParticleSystem>();
    static Vector3 HitboxSize(S_Platform tile) => tile.SpearObject.GetComponent<BoxCollider>().size;
    /// <summary>
    /// The global volume is the Volume on the same object as the PetLightingController.
    /// </summary>
    static Volume GlobalVolume => UnityEngine.Object.FindFirstObjectByType<PetLightingController>().GetComponent<Volume>();

    /// <summary>Runs frames, listing each spear's rise: tile and seconds since the call.</summary>
    static List<((int r, int c) p, float t)> Rises(float seconds)
    {
        // Each rise is recorded once, with its tile and the seconds since the call.
        var rises = new List<((int r, int c) p, float t)>();
        // Tiles whose spear is up right now; a spear that stays up over many frames is counted
        // once, and lowering it lets its next rise count again.
        var up = new HashSet<(int r, int c)>();
        for (float start = Time.time; Time.time < start + seconds;)
        {
            // One frame of about 60 per second, so every rise time is known only to within a
            // frame.
            Game.Do("wait 0.0166");
            foreach (var p in Cells)
                if (!T(p).IsSpearActive) up.Remove(p);
                else if (up.Add(p)) rises.Add((p, Time.time - start));
        }
        return rises;
    }

    // Retaliation spear waves
    [Fact]
    public void WrongCareAngersThePetAndItsWavesWarnFireAndDemandARefuge()
    {
        Game.StartWithNeed(PetLogic.Need.Hunger);
        Game.Do("ui JUGAR", "press f2");
        Assert.Equal(PetLogic.State.Angry, Game.Logic.CurrentState);
        // The first lit tile marks the wave, by which point the pet has gone from Angry to
        // Retaliating.
        Game.WaitUntil(() => AnyLit);
        Assert.Equal(PetLogic.State.Retaliating, Game.Logic.CurrentState);
        // First wave: the player's own tile is the refuge.
        Assert.False(Game.Floor.RefugeRequiresMovement);
        Assert.Equal(Refuge, Lit((3, 2)));
        // Every lit tile other than the player's own refuge tile is a warned tile.
        var warned = Cells.Where(p => T(p).IsLightOn && p != (3, 2)).ToList();
        Assert.NotEmpty(warned);
        Assert.All(warned, p => { Assert.Equal(Warning, Lit(p)); Assert.True(Steam(T(p)).isPlaying); Assert.False(T(p).IsSpearActive); });
        Game.Wait(1.6f); // past the 1.5 s warning
        Assert.All(warned, p => Assert.True(T(p).IsSpearActive));
        Assert.False(Game.Player.IsDead);

        // A moving wave is one whose refuge is not the player's tile, so the player must walk to
        // it before the spears fire.
        Game.WaitUntil(() => Game.Floor.RefugeRequiresMovement && AnyLit);
        Vector3 refuge = Game.Floor.CurrentRefugePosition;
        // Tile (3, 2) sits at x 0, z 2, and tiles are 2 m apart, so the refuge is a neighbouring
        // tile.
        Assert.Equal(2f, (new Vector2(refuge.x, refuge.z) - new Vector2(0f, 2f)).magnitude, 3);
        Game.Teleport(new Vector3(refuge.x, 0f, refuge.z));
        Game.WaitUntil(() => !AnyLit);
        Assert.False(Game.Player.IsDead);

        Game.WaitUntil(() => AnyLit); // the next wave; staying put is fatal
        // Death must come within 3 s of the next wave lighting up.
        Game.WaitUntil(() => Game.Player.IsDead, 3f);
    }

    [Fact]
    public void AMovingWaveAlwaysFiresTheSpearUnderAStandingPlayer()
    {
        Game.Start(seed: 2); // at 2 % its draws alone would spare the player's tile
        // Pressing the wrong button for the active need angers the pet without waiting for a need
        // to be ignored.
        Game.Do("set FloorLogic attackDensity 0.02", "ui " + Game.WrongButton(Game.Logic.ActiveNeed.Value));
        Game.WaitUntil(() => Game.Floor.RefugeRequiresMovement && AnyLit);
        // Even with so few draws, the player's tile is among the warned ones.
        Assert.Equal(Warning, Lit((3, 2)));
        Game.WaitUntil(() => Game.Player.IsDead, 3f);
    }

    [Fact]
    public void RetaliationTooShortInRealTimeWarnsAndFiresNothingWhileALaterShortfallIsQuiet()
    {
        Game.StartWithNeed(PetLogic.Need.Hunger, () => DemoScenes.Set(Game.Pet, "settings", new PetLogic.Settings { RetaliationDuration = 3f }));
        // 3 s at speed 2 is 1.5 s, short of the 1.5 s warning + 0.33 s flight + 0.1 s.
        Game.Do("ui Velocidad 2", "ui JUGAR");
        Game.WaitUntil(() => Game.Logic.CurrentState == PetLogic.State.Retaliating);
        // Stops at whichever comes first; finding no lit tile afterwards means retaliation ended
        // without a wave.
        Game.WaitUntil(() => Game.Logic.CurrentState != PetLogic.State.Retaliating || AnyLit);
        Assert.False(AnyLit);
        Assert.Single(Game.Log, l => l.StartsWith("Warning") && l.Contains("Retaliation Duration"));

        // A second game at the default duration, where a later wave that runs out of time must not
        // log the duration warning.
        Game.StartWithNeed(PetLogic.Need.Hunger);
        Game.Do("ui Velocidad 2", "ui JUGAR");
        Game.WaitUntil(() => AnyLit);
        Game.WaitUntil(() => Game.Logic.CurrentState != PetLogic.State.Retaliating);
        Assert.DoesNotContain(Game.Log, l => l.Contains("Retaliation Duration"));
    }

    [Fact]
    public void PausingThePetStopsTheWaveForTheRestOfTheCycle()
    {
        Game.StartWithNeed(PetLogic.Need.Hunger);
        Game.Do("ui JUGAR");
        Game.WaitUntil(() => AnyLit);
        // Pausing puts out the lights and stops the steam at once, not at the end of the wave.
        Game.Do("ui Pausar on");
        Assert.False(AnyLit);
        Assert.DoesNotContain(Cells, p => Steam(T(p)).isPlaying);
        Game.Do("ui Pausar off");
        // Three seconds is past a full warning, yet no new wave starts although the pet is still
        // retaliating.
        Game.Wait(3f);
        Assert.Equal(PetLogic.State.Retaliating, Game.Logic.CurrentState);
        Assert.False(AnyLit);
        Assert.DoesNotContain(Cells, p => T(p).IsSpearActive);
    }

    [Fact]
    public void ARefugeBeyondWalkingReachSkipsTheMovingWavesWithOneWarning()
    {
        Game.StartWithNeed(PetLogic.Need.Hunger);
        // 5 m/s x (1.5 - 0.35) s x 0.25 is 1.44 m, short of the 2 m to a neighbour.
        Game.Do("set FloorLogic refugeWalkingBudget 0.25", "ui JUGAR");
        Game.WaitUntil(() => AnyLit);
        // The first wave, whose refuge is the player's own tile, still runs; only the waves that
        // need walking are skipped.
        Game.WaitUntil(() => !AnyLit);
        bool relit = false;
        // Polls every 0.1 s until retaliation ends, remembering whether any tile lit again.
        while (Game.Logic.CurrentState == PetLogic.State.Retaliating) { Game.Wait(0.1f); relit |= AnyLit; }
        Assert.False(relit);
        Assert.False(Game.Player.IsDead);
        Assert.Single(Game.Log, l => l.StartsWith("Warning") && l.Contains("refugio vecino"));
    }

    // Platform test routines
    [Fact]
    public void TestRoutinesSweepSpearsRowByRowAndRaiseTheAlarmWhenThePathLeavesThePlayer()
    {
        Game.Start(seed: 4); // its path's last step leaves the standing player behind
        // Turning retaliation off lets the manual routine drive the floor on its own.
        Game.Do("set FloorLogic useAsPetRetaliation false", "menu FloorLogic Start test routine");
        // The last of the 25 spears rises roughly 2 + 24 × 0.2 = 6.8 s in, inside the 8 s window.
        Assert.Equal(Cells, Rises(8f).Select(x => x.p)); // 1 s delay, 1 s pause, then a spear every 0.2 s

        Game.Do("menu FloorLogic Use path routine");
        Game.WaitUntil(() => AnyLit);
        Assert.Equal(Color.green * 2f, Lit((3, 2))); // starts under the player, at full intensity
        Game.WaitUntil(() => Cells.Count(p => T(p).IsLightOn) == 2);
        Assert.Equal(Color.green * 1.5f, Lit((3, 2))); // one step older, 25 % dimmer
        // The alarm shows as every tile turning red at double intensity within 10 s.
        Game.WaitUntil(() => Cells.All(p => Lit(p) == Color.red * 2f), 10f);
        Assert.True(Game.Floor.transform.Find("Alarm").GetComponent<AudioSource>().isPlaying);
        Assert.Contains(Game.Log, l => l.StartsWith("Warning") && l.Contains("camino iluminado"));
    }

    [Fact]
    public void SpearSweepAlternatesRowsWhenAskedAndStopsAtItsWaveDuration()
    {
        Game.Start();
        Game.Do("set FloorLogic useAsPetRetaliation false", "set FloorLogic launchRowsInAlternatingDirection true",
            "set FloorLogic spearWaveDuration 1.6", "menu FloorLogic Start test routine");
        // 1.6 s of 0.2 s delays is eight spears: row 0 left to right, then row 1 right to left.
        Assert.Equal(new[] { (0, 0), (0, 1), (0, 2), (0, 3), (0, 4), (1, 4), (1, 3), (1, 2) }, Rises(5f).Select(x => x.p));
    }

    [Fact]
    public void PlayPathsStartAtThePlayerAndStepToNewNeighbours()
    {
        Game.Start();
        S_PlatformLogic floor = Game.Floor;
        // With a null argument the path is built from the player's current position.
        Assert.True(floor.TryCreatePlayPath(null, out List<Vector2Int> path));
        Assert.Equal(new Vector2Int(2, 3), path[0]); // column 2, row 3
        // Seven cells at default settings, and none repeated.
        Assert.Equal(7, path.Count);
        Assert.Equal(path, path.Distinct());
        // Each step moves one cell in Chebyshev distance, so diagonal steps count: (2, 3) to (3,
        // 4) gives max(1, 1) = 1.
        Assert.All(path.Zip(path.Skip(1)), s => Assert.Equal(1, Mathf.Max(Mathf.Abs(s.First.x - s.Second.x), Mathf.Abs(s.First.y - s.Second.y))));
        Assert.All(path, c => Assert.True(c.x is >= 0 and < 5 && c.y is >= 0 and < 5));

        Game.Do("set FloorLogic randomizePathLength true");
        // A failed attempt counts as 0, which the range check below then rejects.
        var lengths = Enumerable.Range(0, 30).Select(_ => floor.TryCreatePlayPath(null, out path) ? path.Count : 0).ToList();
        Assert.All(lengths, n => Assert.InRange(n, 3, 7));
        // Over 30 attempts, randomized lengths must produce more than one value.
        Assert.True(lengths.Distinct().Count() > 1);

        Game.Do("set FloorLogic maximumPathSteps 1");
        // A single step is too few for a path, so creation fails.
        Assert.False(floor.TryCreatePlayPath(null, out _));
        Game.Do("set FloorLogic maximumPathSteps 7");
        Game.Teleport(new Vector3(9f, 0f, 2f)); // 5 m from the nearest tile, beyond the 2.5 m radius
        Assert.False(floor.TryCreatePlayPath(null, out _));
    }

    // Platform
    [Fact]
    public void PlatformLightsUpAndLaunchesItsSpearWithSteamAndSound()
    {
        Game.Start();
        // Pausing keeps retaliation waves, which pausing stops, away from the tile this test
        // drives by hand.
        Game.Do("ui Pausar on");
        S_Platform tile = Game.Tile(0, 0);
        tile.SetLightColor(Color.blue);
        tile.SetLightIntensity(3f);
        // Colour and intensity set while the light is off leave the emission black until it is
        // switched on.
        Assert.Equal(Color.black, Lit((0, 0)));
        tile.SetLight(true);
        Assert.Equal(Color.blue * 3f, Lit((0, 0)));
        tile.ToggleLight();
        Assert.Equal(Color.black, Lit((0, 0)));

        Transform spear = tile.SpearObject;
        Vector3 origin = spear.position;
        AudioSource launch = tile.GetComponentInChildren<AudioSource>();
        // A wave's 1.5 s warning: the steam lasts until the spear fires.
        tile.ApplySpearSettings(new PlatformSpearSettings { preparationTime = 1.5f, travelDistance = 4f });
        tile.LaunchSpear();
        // At 1.4 s the 1.5 s preparation is still running, so the spear has neither risen nor
        // moved.
        Game.Wait(1.4f);
        Assert.True(Steam(tile).isPlaying);
        Assert.False(tile.IsSpearActive);
        Assert.Equal(origin, spear.position);
        float top = origin.y;
        bool sound = false;
        // Tracks the highest point and whether the launch sound ever played, until the spear has
        // risen and is no longer active.
        Game.WaitUntil(() => { top = Mathf.Max(top, spear.position.y); sound |= launch.isPlaying; return top > origin.y && !tile.IsSpearActive; }, 2f);
        Assert.Equal(origin.y + 4f, top, 3);
        Assert.True(sound);
        Assert.False(Steam(tile).isPlaying);
        // After the flight the spear is back at its origin.
        Assert.Equal(origin, spear.position);

        // Without the return the spear stays up, and the next launch rises again from its origin.
        tile.ApplySpearSettings(new PlatformSpearSettings { preparationTime = 0.1f, travelDistance = 4f, teleportToOrigin = false });
        tile.LaunchSpear();
        Game.Wait(1f);
        // Fired while the spear is still up from the first launch.
        tile.LaunchSpear();
        Game.Wait(1f);
        Assert.Equal(origin.y + 4f, spear.position.y, 3);
    }

    [Fact]
    public void SpearPatternsRepeatOnlyWhenRepeatingAndATileWithoutSpearWarns()
    {
        Game.Start();
        Game.Do("ui Pausar on");
        S_Platform tile = Game.Tile(1, 1);
        // The default pattern launches nothing within 2 s.
        tile.StartSpearPattern();
        Assert.Empty(Rises(2f));
        Game.Do("set Platform_1_1 spearPattern Repeating");
        tile.StartSpearPattern();
        // launched after 1 s, then every 3 s, each up after its 0.75 s preparation
        Assert.Collection(Rises(8.5f).Select(x => x.t), t => Assert.InRange(t, 1.7f, 1.8f), t => Assert.InRange(t, 4.7f, 4.8f), t => Assert.InRange(t, 7.7f, 7.8f));
        tile.StopSpearPattern();
        // After StopSpearPattern nothing rises for a whole 3 s interval and more.
        Assert.Empty(Rises(4f));

        var bare = new GameObject("Bare Platform").AddComponent<S_Platform>();
        // A platform with no Spear child logs an error and then a warning instead of launching.
        bare.LaunchSpear();
        Assert.Contains(Game.Log, l => l.StartsWith("Error") && l.Contains("requiere un hijo llamado Spear"));
        Assert.Contains(Game.Log, l => l.StartsWith("Warning") && l.Contains("no puede lanzar la lanza"));
    }

    [Fact]
    public void AWiderSpearHitboxReachesAnOffCentrePlayerAndNeverCompounds()
    {
        Game.Start();
        Game.Do("ui Pausar on");
        S_Platform tile = Game.Tile(3, 2);
        Assert.Equal(new Vector3(0.4f, 1f, 0.4f), HitboxSize(tile)); // 0.2 m spear, at least doubled
        Game.Teleport(new Vector3(0.8f, 0f, 2f)); // body from 0.3 to 1.3 m off the spear
        tile.LaunchSpear();
        // The launch with the default 0.4 m box misses the body.
        Game.Wait(1.2f);
        Assert.False(Game.Player.IsDead);
        tile.SetSpearHitboxMultiplier(4f);
        // Multiplier 4 on the 0.2 m spear gives 0.8 m, a half-width of 0.4 m that reaches the body
        // starting 0.3 m off.
        Assert.Equal(new Vector3(0.8f, 1f, 0.8f), HitboxSize(tile));
        tile.LaunchSpear();
        Game.WaitUntil(() => Game.Player.IsDead, 2f);

        Game.Start();
        // The floor-wide multiplier reaches every tile: 0.2 × 3 = 0.6.
        Game.Do("set FloorLogic spearSettings.horizontalHitboxMultiplier 3", "wait 0.1");
        Game.Tile(0, 0).LaunchSpear();
        Game.Wait(1.2f); // the flight refreshes the box every frame
        Assert.All(Cells, p => Assert.Equal(new Vector3(0.6f, 1f, 0.6f), HitboxSize(T(p))));
        Game.Do("set FloorLogic spearSettings.horizontalHitboxMultiplier 1", "wait 0.1");
        // Going back to 1 gives 0.4 again, not 0.6 and not 0.2: the size is always worked out from
        // the spear, with the doubling floor applied.
        Assert.Equal(new Vector3(0.4f, 1f, 0.4f), HitboxSize(Game.Tile(0, 0)));
    }

    [Fact]
    public void SteamSettingsReachTheParticlesAndAMatchingMaterial()
    {
        Game.Start();
        S_Platform tile = Game.Tile(2, 2);
        // A material on the URP unlit particle shader is accepted and copied.
        var material = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit"));
        var texture = new Texture2D(2, 2);
        var settings = new PlatformSteamSettings { color = new Color(0.2f, 0.4f, 0.6f), alpha = 0.5f, lifetime = 1.2f, riseSpeed = 0.3f, material = material, texture = texture };
        tile.ApplySteamSettings(settings);
        ParticleSystem steam = Steam(tile);
        Assert.Equal(1.2f, steam.main.startLifetime.constant);
        Assert.Equal(0.3f, steam.velocityOverLifetime.y.constant);
        Material copy = steam.GetComponent<ParticleSystemRenderer>().sharedMaterial;
        // The renderer gets its own copy, which keeps the shader and takes the colour, alpha and
        // texture.
        Assert.NotSame(material, copy);
        Assert.Same(material.shader, copy.shader);
        // The settings' alpha becomes the copy's alpha channel.
        Assert.Equal(new Color(0.2f, 0.4f, 0.6f, 0.5f), copy.GetColor("_BaseColor"));
        Assert.Same(texture, copy.GetTexture("_BaseMap"));
        Assert.Equal(default, material.GetColor("_BaseColor")); // the asset itself is left alone

        var foreign = new Material(Shader.Find("Sprites/Default"));
        // A material on any other shader is replaced by one on the URP unlit particle shader.
        tile.ApplySteamSettings(new PlatformSteamSettings { material = foreign });
        Material used = steam.GetComponent<ParticleSystemRenderer>().sharedMaterial;
        Assert.NotSame(foreign, used);
        Assert.Equal("Universal Render Pipeline/Particles/Unlit", used.shader.name);
    }

    // Grid
    [Fact]
    public void GridGeneratesTwentyFivePlatformsFromThePrefabAndLooksThemUp()
    {
        Game.Start();
        S_PlatformGridController grid = S_PlatformGridController.Instance;
        Transform generated = grid.transform.Find("Generated Platforms");
        // One platform per cell, all under the Generated Platforms container.
        Assert.Equal(25, generated.childCount);
        foreach (var (r, c) in Cells)
        {
            GameObject tile = grid.GetPlatform(r, c);
            Assert.Equal($"Platform_{r}_{c}", tile.name);
            // Tiles are 2 m apart and centred on the origin: (0, 0) is at x −4, z −4 and (4, 4) is
            // at x 4, z 4.
            Assert.Equal(new Vector3(2f * c - 4f, 0f, 2f * r - 4f), tile.transform.position);
            Assert.True(tile.GetComponent<S_Platform>().SpearObject.IsChildOf(tile.transform)); // a copy of the prefab
        }
        Assert.Equal(Enumerable.Range(0, 5).Select(c => $"Platform_1_{c}"), grid.GetRow(1).Select(t => t.name));
        Assert.Equal(Enumerable.Range(0, 5).Select(r => $"Platform_{r}_3"), grid.GetColumn(3).Select(t => t.name));
        // Out-of-range lookups give null or an empty column rather than throwing.
        Assert.Null(grid.GetPlatform(5, 0));
        Assert.Empty(grid.GetColumn(5));
    }

    [Fact]
    public void AGridWithoutGenerationOnPlayRebuildsFromSavedChildrenAndReportsAMismatch()
    {
        Game.Start();
        S_PlatformGridController Saved(int children)
        {
            var root = new GameObject("Saved Grid");
            // The root stays inactive until the fields are written, so the controller starts up
            // only at SetActive(true), with rows, columns and generateOnPlay already set.
            root.SetActive(false);
            // With no children there is no container at all, which the second case relies on.
            Transform container = children > 0 ? new GameObject("Generated Platforms").transform : null;
            container?.SetParent(root.transform, false);
            for (int i = 0; i < children; i++) new GameObject("Tile" + i).transform.SetParent(container, false);
            var grid = root.AddComponent<S_PlatformGridController>();
            foreach (var (field, value) in new (string, object)[] { ("rows", 2), ("columns", 2), ("generateOnPlay", false) }) DemoScenes.Set(grid, field, value);
            root.SetActive(true);
            return grid;
        }

        S_PlatformGridController saved = Saved(3);
        // A 2 × 2 grid needs 4 tiles, but only 3 saved children are found.
        Assert.Contains(Game.Log, l => l.StartsWith("Error") && l.Contains("encontró 3 plataformas") && l.Contains("requiere 4"));
        // Children fill the grid in row-major order, so child 2 of a 2-column grid is row 1,
        // column 0.
        Assert.Equal("Tile2", saved.GetPlatform(1, 0).name); // row-major child order
        // Cell (1, 1) would be child 3, which does not exist.
        Assert.Null(saved.GetPlatform(1, 1));
        Saved(0);
        Assert.Contains(Game.Log, l => l.StartsWith("Error") && l.Contains("no encuentra el contenedor"));
    }

    // Atmosphere and light switch
    [Fact]
    public void TheAtmosphereEasesTowardTheAngryMoodOnARuntimeProfile()
    {
        // Fog is switched off and given a known density here so that disabling the controller can
        // be checked for restoring both.
        Game.StartWithNeed(PetLogic.Need.Hunger, () => { RenderSettings.fog = false; RenderSettings.fogDensity = 0.01f; });
        Volume volume = GlobalVolume;
        // In this stub, reading profile creates the runtime copy if none exists yet.
        Assert.True(volume.profile.TryGet(out ColorAdjustments grading));
        Game.Wait(2f);
        Assert.Equal(0.006f, RenderSettings.fogDensity, 4); // waiting mood
        Assert.True(RenderSettings.fog);

        Game.Do("ui JUGAR");
        Game.Wait(1f); // half of the 2 s transition
        Color filter = grading.colorFilter.value;
        Assert.InRange(filter.g, 0.94f, 0.96f); // halfway from 1 to the angry 0.9
        Assert.InRange(RenderSettings.fogDensity, 0.0085f, 0.0095f); // halfway to 0.012
        Game.Do("ui Pausar on", "wait 1");
        // While paused the filter holds exactly where it was.
        Assert.Equal(filter, grading.colorFilter.value);

        Game.Do("ui Pausar off");
        Game.WaitUntil(() => Game.Logic.CurrentState == PetLogic.State.Retaliating);
        Game.Wait(2.1f);
        // The full angry look once the 2 s transition is over.
        Assert.Equal(new Color(1f, 0.84f, 0.81f), grading.colorFilter.value);
        Assert.Equal(0.018f, RenderSettings.fogDensity, 4);
        // The shared asset keeps its white filter and unset override, since the profile getter
        // cloned its components.
        Assert.True(volume.sharedProfile.TryGet(out ColorAdjustments shared));
        Assert.Equal(Color.white, shared.colorFilter.value);
        Assert.False(shared.colorFilter.overrideState);

        volume.GetComponent<PetLightingController>().enabled = false;
        // Disabling the controller drops the runtime profile and puts back the fog settings from
        // setup.
        Assert.False(volume.HasInstantiatedProfile());
        Assert.False(RenderSettings.fog);
        Assert.Equal(0.01f, RenderSettings.fogDensity);
    }

    [Fact]
    public void LowHappinessBlendsTowardTheUnhappyFilterAndFog()
    {
        Game.Start(setup: () => DemoScenes.Set(Game.Pet, "settings", new PetLogic.Settings { InitialHappiness = 20f }));
        Game.Wait(2.5f);
        Assert.True(GlobalVolume.profile.TryGet(out ColorAdjustments grading));
        // Happiness 20 under the 40 threshold is half way to the unhappy look.
        Color filter = grading.colorFilter.value;
        // Starting from a white filter, a halfway green of 0.825 means an unhappy green of 0.65;
        // blue 0.81 likewise means 0.62.
        Assert.Equal(0.825f, filter.g, 3);
        Assert.Equal(0.81f, filter.b, 3);
        Assert.Equal(0.0155f, RenderSettings.fogDensity, 4);
    }

    [Fact]
    public void LightSwitchRampsTheBlackoutOverlayAndHoldsAManualBrightness()
    {
        Game.Start();
        var lights = UnityEngine.Object.FindFirstObjectByType<S_GlobalVolumeLightSwitch>();
        // The blackout overlay is a child volume created at run time, not part of the scene.
        Volume overlay = lights.transform.Find("Blackout Global Volume (runtime)").GetComponent<Volume>();
        Assert.True(overlay.sharedProfile.TryGet(out ColorAdjustments exposure));
        Game.Do("menu GlobalVolume Lights/Turn Off", "wait 0.1");
        Assert.InRange(overlay.weight, 0.3f, 0.6f); // a 0.25 s ramp
        Game.Wait(0.2f);
        Assert.Equal(1f, overlay.weight);
        // When fully off, the overlay applies −6 exposure at priority 10.
        Assert.Equal(-6f, exposure.postExposure.value);
        Assert.Equal(10f, overlay.priority);
        Assert.False(lights.IsLightOn);
        Game.Do("menu GlobalVolume Lights/Turn On", "wait 0.3");
        Assert.Equal(0f, overlay.weight);
        Game.Do("menu GlobalVolume Lights/Toggle", "wait 0.3");
        Assert.Equal(1f, overlay.weight);

        lights.SetBrightness(0.3f);
        Game.Wait(0.5f);
        // Brightness 0.3 gives an overlay weight of 1 − 0.3 = 0.7, and any brightness above 0
        // counts as lit.
        Assert.Equal(0.7f, overlay.weight, 4);
        Assert.True(lights.IsLightOn);
        lights.SetBrightness(0f);
        Assert.False(lights.IsLightOn);
        lights.Toggle();
        Game.Wait(0.3f);
        // Toggling from off turns the lights back on, and the overlay ramps down to 0.
        Assert.Equal(0f, overlay.weight);
    }

    // GDT_Utils helpers
    [Fact]
    public void UtilsIntersectRoundSearchInterpolateAndShuffle()
    {
        Game.Start();
        // The line from the origin along (1, 0, 1) meets the line from (4, 0, 0) along (−1, 0, 1)
        // at (2, 0, 2).
        Assert.Equal(new Vector3(2f, 0f, 2f), PuntoInterseccion(Vector3.zero, new Vector3(1f, 0f, 1f), new Vector3(4f, 0f, 0f), new Vector3(-1f, 0f, 1f)));
        // a first line along x is swapped with the second
        Assert.Equal(new Vector3(3f, 0f, 1f), PuntoInterseccion(new Vector3(0f, 0f, 1f), Vector3.right, new Vector3(3f, 0f, -2f), Vector3.forward));
        // Projecting (1, 5, 0) onto the x axis through the origin and (4, 0, 0) gives (1, 0, 0).
        Assert.Equal(new Vector3(1f, 0f, 0f), PuntoMasProximoARecta(Vector3.zero, new Vector3(4f, 0f, 0f), new Vector3(1f, 5f, 0f)));

        Transform tile = Game.Tile(0, 0).transform;
        // The search starts two levels above the tile and still finds the tile's own Light.
        Assert.Same(tile.Find("Light"), FindChildRecursively(tile.parent.parent, "Light"));
        Assert.True(FindComponentInParent(tile.Find("Light"), out S_Platform owner));
        Assert.Same(Game.Tile(0, 0), owner);
        Assert.False(FindComponentInParent(tile, out S_Platform _)); // itself excluded
        DestroyAllMyChilds(tile.gameObject);
        Assert.Equal(0, tile.childCount);

        var line = new GameObject("Guide").AddComponent<LineRenderer>();
        line.positionCount = 3;
        line.SetPositions(new[] { Vector3.zero, new Vector3(9f, 9f, 9f), new Vector3(4f, 0f, 0f) });
        InterpolarPuntosEnLineRenderer(line, 5);
        Assert.Equal(5, line.positionCount);
        // The x values 0 to 4 in steps of 1 show five points spread evenly from the first point to
        // the last, whatever the middle point was.
        Assert.Equal(new[] { 0f, 1f, 2f, 3f, 4f }, Enumerable.Range(0, 5).Select(i => line.GetPosition(i).x));

        Assert.Equal(1.24f, TruncateDecimal(1.2389f, 2)); // rounds, not truncates
        // x and z are rounded to three decimals (1.23456 to 1.235, 0.0012 to 0.001), while y is
        // left as it was.
        Assert.Equal(new Vector3(1.235f, 5.5555f, 0.001f), TruncateXZToString3Decimales(new Vector3(1.23456f, 5.5555f, 0.0012f)));

        var list = new List<int> { 1, 2, 3, 4, 5, 6 };
        int[] array = list.ToArray();
        // The same seed gives the same permutation for a list and an array.
        Shuffle(list, new System.Random(7));
        Shuffle(array, new System.Random(7));
        Assert.Equal(list, array);
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, list.OrderBy(i => i));
        // The elements stay the same, but with seed 7 their order changes.
        Assert.NotEqual(new[] { 1, 2, 3, 4, 5, 6 }, list);
    }

    [Fact]
    public void SeededShufflesAreUniformAndRejectMissingArguments()
    {
        var rng = new System.Random(3);
        var counts = new Dictionary<string, int>();
        // 6000 shuffles of three items across 6 permutations; the 850 to 1150 band allows for
        // chance around the expected 1000.
        for (int i = 0; i < 6000; i++)
        {
            var list = new List<char> { 'a', 'b', 'c' };
            Shuffle(list, rng);
            string key = new string(list.ToArray());
            counts[key] = counts.GetValueOrDefault(key) + 1;
        }
        Assert.Equal(6, counts.Count);
        Assert.All(counts.Values, n => Assert.InRange(n, 850, 1150)); // 1000 each when unbiased
        // A null random source throws even for an empty list.
        Assert.Throws<ArgumentNullException>(() => Shuffle(new List<int>(), null));
    }
}
