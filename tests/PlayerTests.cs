/*
 * Drives the game through Game.Do commands, teleports and waits, then checks the player's
 * position, camera angles and cursor lock, the text on screen, and the pet's state, sprite and
 * audio sources. The static helpers read the player's feet, the name of the pet's current sprite
 * and a named child's AudioSource, so each test asserts on live scene objects. Waits are counted
 * in frames of 0.0166 s, about 60 a second, which is why several expected values are ranges rather
 * than exact numbers.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>The player, in-world buttons, death and respawn, and the pet's presentation.</summary>
public class PlayerTests
{
    /// <summary>
    /// World position of the in-world eat button that the care tests aim the camera at.
    /// </summary>
    static readonly Vector3 EatButton = new Vector3(-2f, 1.6f, 5.6f);

    static Vector3 Feet => Game.Player.transform.position;
    /// <summary>
    /// Null when the renderer has no sprite, as after an empty clip is played.
    /// </summary>
    static string Sprite => Game.Pet.GetComponentInChildren<SpriteRenderer>().sprite?.name;
    static AudioSource Sound(string name) => Game.Pet.transform.Find(name).GetComponent<AudioSource>();

    /// <summary>Runs frames one by one and counts how often the pet's sprite changes.</summary>
    static int SpriteChanges(float seconds)
    {
        int changes = 0;
        // The frame count is rounded from seconds at 60 a second: 0.55 s gives 33 frames and 0.3 s
        // gives 18.
        for (int frame = 0; frame < Mathf.RoundToInt(seconds * 60f); frame++)
        {
            string before = Sprite;
            Game.Do("wait 0.0166");
            // A change counts only when the sprite name differs after a frame, so a clip held on
            // its last frame adds nothing.
            if (Sprite != before) changes++;
        }
        return changes;
    }

    [Fact]
    public void PlayerWalksRunsCrouchesJumpsLooksAndEscapeFreesTheCursor()
    {
        Game.Start();
        Game.Do("press f2");
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

        // Half a second at walk 5, run 8 and crouch 2.5 m/s.
        Game.Do("hold w 0.5");
        // Starting at z 2, walking forward at 5 m/s for 0.5 s adds 2.5, giving 4.5; running
        // backward then takes off 4, giving 0.5; crouching forward adds 1.25, giving 1.75.
        Assert.Equal(4.5f, Feet.z, 2);
        Game.Do("hold shift+s 0.5");
        Assert.Equal(0.5f, Feet.z, 2);
        Game.Do("hold ctrl+w 0.5");
        Assert.Equal(1.75f, Feet.z, 2);

        Game.Do("press space");
        float peak = 0f;
        for (int frame = 0; frame < 60; frame++) { Game.Do("wait 0.0166"); peak = Mathf.Max(peak, Feet.y); }
        // The jump peaks between 1 and 1.25 m, and the player is back on the ground within 60
        // frames with no drift along z.
        Assert.InRange(peak, 1f, 1.25f);
        Assert.Equal(0f, Feet.y, 3);
        Assert.Equal(1.75f, Feet.z, 2);

        // Sensitivity 0.1 degree a count; pitch stops at lookLimit 85.
        Game.Do("mouse 900 -300");
        // 900 counts at 0.1 degree give a yaw of 90, and -300 counts give a pitch of 30, read
        // through DeltaAngle so that it stays signed.
        Assert.Equal(90f, Game.Player.transform.eulerAngles.y, 1);
        Assert.Equal(30f, Mathf.DeltaAngle(0f, Game.Player.PlayerCamera.transform.localEulerAngles.x), 1);
        Game.Do("mouse 0 -2000");
        // Another -2000 counts would add 200 degrees, but the pitch holds at 85.
        Assert.Equal(85f, Mathf.DeltaAngle(0f, Game.Player.PlayerCamera.transform.localEulerAngles.x), 1);

        Game.Do("press escape");
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        // With the cursor free, the mouse no longer turns the player, and a click locks the cursor
        // again.
        Game.Do("mouse 300 0");
        Assert.Equal(90f, Game.Player.transform.eulerAngles.y, 1);
        Game.Do("click");
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Fact]
    public void LookingAtACareButtonInReachShowsItsPromptAndEActsOnThePet()
    {
        Game.StartWithNeed(PetLogic.Need.Hunger);
        Game.Do("press f2");
        // From z 0 the button is out of reach, so no prompt shows.
        Game.Teleport(new Vector3(-2f, 0f, 0f));
        Game.LookAt(EatButton);
        Assert.DoesNotContain("Press E to feed", Game.Screen);

        Game.Teleport(new Vector3(-2f, 0f, 4f));
        var wall = new GameObject("Wall");
        wall.transform.position = new Vector3(-2f, 1.6f, 4.9f);
        // A thin collider between the player and the button hides the prompt even when the button
        // is in reach.
        wall.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0.1f);
        Game.LookAt(EatButton);
        Assert.DoesNotContain("Press E to feed", Game.Screen);

        Object.Destroy(wall);
        // Once the wall is gone the prompt returns after a short wait, and pressing E starts the
        // feed activity, which hides the prompt while it runs.
        Game.Wait(0.05f);
        Assert.Contains("Press E to feed", Game.Screen);
        Game.Do("press e");
        Assert.Equal(PetLogic.State.InActivity, Game.Logic.CurrentState);
        Assert.Equal(PetLogic.CareAction.Feed, Game.Logic.ActiveAction);
        Assert.DoesNotContain("Press E to feed", Game.Screen);
    }

    [Fact]
    public void SpearUnderThePlayerKillsAndAnyKeyRespawnsWithAFreshPet()
    {
        Game.StartWithNeed(PetLogic.Need.Hunger);
        Game.Do("press f2");
        Game.Teleport(new Vector3(2f, 0f, 2f));
        // A spear on tile (3, 2) leaves a player standing at (2, 0, 2) alive, while the spear on
        // tile (3, 3) below kills them.
        Game.Tile(3, 2).LaunchSpear();
        Game.Wait(1.2f);
        Assert.False(Game.Player.IsDead);

        Game.Do("menu Pet Actions/Play");
        // Play brings happiness to 40, so the 50 seen after the respawn shows a fresh pet rather
        // than the same one.
        Assert.Equal(40f, Game.Logic.Happiness);
        Game.Tile(3, 3).LaunchSpear();
        Game.WaitUntil(() => Game.Player.IsDead, 1.5f);
        Assert.Contains("YOU DIED", Game.Screen);
        Assert.DoesNotContain("Press any key", Game.Screen);
        Assert.True(Game.Pet.Paused);
        // The remaining state time is captured to prove that it stays frozen while the player is
        // dead.
        float left = Game.Logic.StateTimeRemaining;

        Game.Wait(1f);
        Assert.Equal(left, Game.Logic.StateTimeRemaining);
        Assert.Equal(PetLogic.State.Angry, Game.Logic.CurrentState);
        // The respawn prompt appears only after a delay, and the paused pet is Angry at that
        // point.
        Assert.Contains("Press any key to respawn", Game.Screen);

        Game.Do("press k");
        Assert.False(Game.Player.IsDead);
        // Any key respawns the player at (0, 0, 2), locks the cursor again, unpauses the pet and
        // restarts it in Waiting at cycle 1.
        Assert.Equal(0f, Vector3.Distance(new Vector3(0f, 0f, 2f), Feet), 2);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.DoesNotContain("YOU DIED", Game.Screen);
        Assert.False(Game.Pet.Paused);
        Assert.Equal(PetLogic.State.Waiting, Game.Logic.CurrentState);
        Assert.Equal(1, Game.Logic.CycleNumber);
        Assert.Equal(50f, Game.Logic.Happiness);
    }

    [Fact]
    public void PetPresentationPlaysTheStateClipCrossfadesTheMusicAndDelaysItsSounds()
    {
        Game.StartWithNeed(PetLogic.Need.Hunger);
        AudioSource music = Sound("Music"), effect = Sound("Effects");
        // The pet opens on the first rest frame, with no effect playing.
        Assert.Equal("Rest_0", Sprite);
        Assert.False(effect.isPlaying);
        // Request sounds wait 0.5 s; music fades in over 0.5 s to the pet volume 0.5.
        Game.Wait(0.5f);
        Assert.Equal("SFX_requestFood", effect.clip.name);
        Assert.True(effect.isPlaying);
        Assert.Equal("Music_rest", music.clip.name);
        Assert.Equal(0.5f, music.volume, 3);

        // 8 frames a second: a looping clip changes 4 or 5 times in 0.55 s, a one-shot at most 3.
        Assert.InRange(SpriteChanges(0.55f), 4, 5);
        Game.Do("ui Velocidad 2");
        Assert.InRange(SpriteChanges(0.55f), 8, 9);
        Game.Do("ui Pausar on");
        // Pausing stops both the clip and the music.
        Assert.Equal(0, SpriteChanges(0.3f));
        Assert.False(music.isPlaying);
        Game.Do("ui Pausar off", "ui Velocidad 1");

        Game.Pet.SetGlobalVolume(0.2f);
        Game.Do("wait 0.0166");
        // SetGlobalVolume replaces the pet volume of 0.5 one frame later.
        Assert.Equal(0.2f, music.volume, 3);

        Game.Do("ui " + Game.WrongButton(PetLogic.Need.Hunger));
        // A wrong button switches to the tantrum clip at once.
        Assert.Equal("Tantrum_0", Sprite);
        Game.Wait(0.25f);
        Assert.Equal("Music_rest", music.clip.name);
        // Halfway through the 0.5 s fade out of the rest music, the volume sits near 0.1, half of
        // 0.2.
        Assert.InRange(music.volume, 0.05f, 0.15f);
        Assert.Equal("SFX_tantrum", effect.clip.name);
        Assert.True(effect.isPlaying);
        Game.Wait(0.35f);
        // By 0.6 s the tantrum music has taken over and is fading in from near zero, while the
        // one-shot tantrum clip rests on its last frame.
        Assert.Equal("Music_tantrum", music.clip.name);
        Assert.InRange(music.volume, 0f, 0.1f);
        Assert.Equal("Tantrum_3", Sprite);
        Assert.Equal(0, SpriteChanges(0.3f));
        Game.Wait(0.3f);
        // By 0.9 s the fade in has reached the global volume.
        Assert.Equal(0.2f, music.volume, 3);
        Assert.True(music.isPlaying);
    }

    [Fact]
    public void SpriteClipsSkipFramesOnLargeStepsStopOneShotsAndRejectBadTimes()
    {
        Game.Start();
        // The clip is driven directly with Advance, so its timing does not depend on frames.
        var clip = Game.Pet.GetComponentInChildren<S_SpriteAnimation>();
        Sprite[] frames = Game.Pet.Character.GetClip(PetCharacter.AnimationId.Dance).frames;

        clip.PlayAnimation(frames, 0.125f, repeat: true);
        clip.Advance(0.3f);   // two frames, 0.05 s kept
        Assert.Equal("Dance_2", Sprite);
        // The 0.05 s kept plus 0.08 s is 0.13 s, which is one frame with 0.005 s left over.
        clip.Advance(0.08f);
        Assert.Equal("Dance_3", Sprite);
        // 0.255 s is two frames, which wraps the looping clip past Dance_3 to Dance_1.
        clip.Advance(0.25f);
        Assert.Equal("Dance_1", Sprite);
        // Negative and NaN steps leave the clip and its kept time as they were.
        clip.Advance(-1f);
        clip.Advance(float.NaN);
        clip.Advance(0.1f);   // 0.105 s kept, short of a frame
        Assert.Equal("Dance_1", Sprite);

        clip.PlayAnimation(frames, 0.125f, repeat: false);
        // A one-shot stops on its last frame however far it is advanced.
        clip.Advance(2f);
        Assert.Equal("Dance_3", Sprite);
        clip.Advance(0.125f);
        Assert.Equal("Dance_3", Sprite);

        // NaN falls back to 8 frames a second; a negative duration is floored to 1 ms.
        clip.PlayAnimation(frames, float.NaN);
        clip.Advance(0.125f);
        Assert.Equal("Dance_1", Sprite);
        clip.PlayAnimation(frames, -1f);
        // With a duration of 0.001 s, a step of 0.0025 s is two frames, so the clip shows Dance_2.
        clip.Advance(0.0025f);
        Assert.Equal("Dance_2", Sprite);
        // An empty frame array clears the sprite.
        clip.PlayAnimation(new Sprite[0]);
        Assert.Null(Sprite);
    }

    [Fact]
    public void OneSecondStepNeedsAnExplicitPauseAndDeathKeepsThePetsSoundsGoing()
    {
        Game.StartWithNeed(PetLogic.Need.Hunger);
        float left = Game.Logic.StateTimeRemaining;
        // Outside a pause, the one-second step changes nothing.
        Game.Pet.AdvanceOneSecond();
        Assert.Equal(left, Game.Logic.StateTimeRemaining);
        Game.Do("ui Pausar on");
        left = Game.Logic.StateTimeRemaining;
        Game.Do("ui AVANZAR");
        // While paused, AVANZAR takes exactly one second off the state timer.
        Assert.Equal(left - 1f, Game.Logic.StateTimeRemaining, 3);

        // Dead while paused: the step is refused, the pet jumps and its sounds play.
        Game.Do("menu Player Test death");
        left = Game.Logic.StateTimeRemaining;
        Game.Do("ui AVANZAR");
        Assert.Equal(left, Game.Logic.StateTimeRemaining);
        // After 0.6 s, past the half-second sound delay, both the effect and the music play their
        // jump clips.
        Game.Wait(0.6f);
        Assert.Equal("SFX_jump", Sound("Effects").clip.name);
        Assert.True(Sound("Effects").isPlaying);
        Assert.Equal("Music_jump", Sound("Music").clip.name);
        Assert.True(Sound("Music").isPlaying);
        Assert.StartsWith("Jump_", Sprite);
        Assert.True(SpriteChanges(0.3f) > 0);
    }

    [Fact]
    public void AnInterruptedMusicFadeContinuesFromItsLevel()
    {
        Game.StartWithNeed(PetLogic.Need.Hunger);
        AudioSource music = Sound("Music");
        // At 0.1 s into the 0.5 s fade in, the level is only partway to 0.5.
        Game.Wait(0.1f);
        float level = music.volume;
        Assert.InRange(level, 0.05f, 0.45f);
        Game.Do("ui " + Game.WrongButton(PetLogic.Need.Hunger));
        // The fade out begins at the reached level instead of from full volume.
        Assert.InRange(music.volume, 0f, level);
        // A 0.5 s fade out from the reached level is halfway after 0.25 s.
        Game.Wait(0.2333f);
        Assert.Equal(level / 2f, music.volume, 2);
    }

    [Fact]
    public void RespawnWaitsForAPressAfterThePromptAndThenIgnoresDeathForAWhile()
    {
        Game.Start();
        Game.Do("press f2", "menu Player Test death");
        // A key mashed every frame: the press on the frame the prompt appears does not count.
        for (int frame = 0; frame < 120 && !Game.Player.CanRespawn; frame++)
        {
            InputHost.Press("q");
            Game.Do("wait 0.0166");
            InputHost.Release("q");
        }
        Assert.True(Game.Player.IsDead);
        Assert.Contains("Press any key to respawn", Game.Screen);
        // A fresh press after the prompt has appeared respawns the player.
        Game.Do("press q");
        Assert.False(Game.Player.IsDead);

        // Invulnerable for 1.5 s after the respawn.
        Game.Do("menu Player Test death");
        // A death right after the respawn is ignored.
        Assert.False(Game.Player.IsDead);
        // Once 1.5 s have passed, death takes effect again.
        Game.Wait(1.5f);
        Game.Do("menu Player Test death");
        Assert.True(Game.Player.IsDead);
    }

    [Fact]
    public void ButtonPromptNeedsALockedCursorAndARunningPet()
    {
        Game.StartWithNeed(PetLogic.Need.Hunger);
        // With the pet paused, the prompt stays hidden even though the button is in reach.
        Game.Do("ui Pausar on", "press f2");
        Game.Teleport(new Vector3(-2f, 0f, 4f));
        Game.LookAt(EatButton);
        Assert.DoesNotContain("Press E", Game.Screen);

        Game.Do("press f2", "ui Pausar off", "press f2");
        // Once the pet is running and the cursor is locked again, the prompt shows.
        Assert.Contains("Press E to feed", Game.Screen);
        Game.Do("press escape");
        // Escape frees the cursor, which hides the prompt, and E then leaves the pet Waiting.
        Assert.DoesNotContain("Press E", Game.Screen);
        Game.Do("press e");
        Assert.Equal(PetLogic.State.Waiting, Game.Logic.CurrentState);
    }
}
