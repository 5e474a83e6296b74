/*
 * Drives the feed, play and sleep minigames end to end through Game's scripted input, reading
 * their state through the minigame components and the floor's 5 x 5 tiles. Each test starts the
 * pet with one need, opens its minigame with the right care button, then moves the player by
 * teleporting, looking and pressing e. The static helpers share one coordinate rule: cells are
 * (column, row), while Game.Tile takes (row, column). RunToTimedPhase gives the pause, restart and
 * death theories one entry point and a clock that rises as each minigame's time runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Need = PetLogic.Need;
using FeedPhase = S_PetFeedMiniGame.FeedPhase;
using SleepPhase = S_PetSleepMiniGame.SleepPhase;

/// <summary>The feed, play and sleep minigames: the care button, F2, then the player's moves.</summary>
public class MiniGameTests
{
    /// <summary>
    /// Each access searches the scene again, so a minigame that is replaced between tests is still
    /// found.
    /// </summary>
    static S_PetFeedMiniGame Feed => UnityEngine.Object.FindFirstObjectByType<S_PetFeedMiniGame>();
    static S_PetPlayPathMiniGame Play => UnityEngine.Object.FindFirstObjectByType<S_PetPlayPathMiniGame>();
    static S_PetSleepMiniGame Sleep => UnityEngine.Object.FindFirstObjectByType<S_PetSleepMiniGame>();
    static S_GlobalVolumeLightSwitch Lights => UnityEngine.Object.FindFirstObjectByType<S_GlobalVolumeLightSwitch>();
    /// <summary>
    /// Weight of the blackout volume under the light switch: the sleep tests expect 1 about 0.3 s
    /// after a switch press and 0 once the lights return.
    /// </summary>
    static float Blackout => Lights.transform.Find("Blackout Global Volume (runtime)").GetComponent<Volume>().weight;
    static AudioSource Alarm => Game.Floor.transform.Find("Alarm").GetComponent<AudioSource>();
    /// <summary>
    /// Index i maps to row i / 5 and column i % 5, so i = 7 gives Tile(1, 2); all 25 tiles are
    /// visited.
    /// </summary>
    static IEnumerable<S_Platform> Tiles => Enumerable.Range(0, 25).Select(i => Game.Tile(i / 5, i % 5));
    /// <summary>
    /// Exact comparison: a tile still easing back to 0 counts as not at rest.
    /// </summary>
    static bool FloorAtRest => Tiles.All(t => t.transform.localPosition.y == 0f);
    /// <summary>
    /// True if any tile's FoodBowl child is active, whatever the bowl's state.
    /// </summary>
    static bool BowlShown => Tiles.Any(t => t.transform.Find("FoodBowl").gameObject.activeSelf);
    // FoodTarget (5.6, 1.6, 0) is within reach of tile (2,4) only.
    static readonly Vector3 FeedSpot = new Vector3(4f, 0f, 0f);

    /// <summary>The pet shows the need, the panel's right button starts its minigame, F2 gives the player back.</summary>
    static void Begin(Need need, Action setup = null)
    {
        // The setup action is passed on to Game.StartWithNeed before the need is shown.
        Game.StartWithNeed(need, setup);
        // The panel's button must be pressed before F2, while the panel still holds the cursor.
        Game.Do("ui " + Game.RightButton(need), "press f2");
    }

    /// <summary>
    /// Returns whether the button was the player's current interactable before e was pressed. A
    /// false result with an unchanged phase is how the tests show that a press was refused.
    /// </summary>
    static bool Press(Component button, Vector3 feet)
    {
        Game.Teleport(feet);
        // A short wait after the teleport, before the interactable is read.
        Game.Wait(0.05f);
        Game.LookAt(button.transform.position);
        bool prompt = Game.Player.CurrentInteractable == button;
        Game.Do("press e");
        return prompt;
    }

    /// <summary>
    /// World x and z map to column and row on a 2 m grid centred on the origin. For example,
    /// FeedSpot (4, 0, 0) gives ((4 + 4) / 2, (0 + 4) / 2) = (4, 2), and rounding picks the nearest
    /// cell.
    /// </summary>
    static Vector2Int CellOf(Vector3 p) => new Vector2Int(Mathf.RoundToInt((p.x + 4f) / 2f), Mathf.RoundToInt((p.z + 4f) / 2f));

    /// <summary>A cell (column, row) and its side neighbours on the 5 x 5 grid.</summary>
    static IEnumerable<Vector2Int> Around(Vector2Int cell) =>
        new[] { cell, cell + Vector2Int.up, cell + Vector2Int.down, cell + Vector2Int.left, cell + Vector2Int.right }
            .Where(c => c.x >= 0 && c.x < 5 && c.y >= 0 && c.y < 5);

    /// <summary>Cells of the tiles at rest that join the given one side by side.</summary>
    static HashSet<Vector2Int> RestingTilesReached(Vector2Int from)
    {
        // Breadth-first search. The start cell counts even if it is not at rest; other cells join
        // only when their local y is exactly 0.
        var reached = new HashSet<Vector2Int> { from };
        var queue = new Queue<Vector2Int>(reached);
        while (queue.Count > 0)
            foreach (Vector2Int next in Around(queue.Dequeue()))
                if (Game.Tile(next.y, next.x).transform.localPosition.y == 0f && reached.Add(next)) queue.Enqueue(next);
        return reached;
    }

    static Vector3 Cell(Vector2Int cell) => Game.Floor.GetWalkingCellPosition(cell);
    /// <summary>
    /// Walking position of the path cell at the current step, which is the newest lit cell.
    /// </summary>
    static Vector3 Newest => Cell(Play.CurrentPath[Play.CurrentPathStep]);

    /// <summary>Follows the lit path, standing on its newest cell every frame.</summary>
    static void Follow(Func<bool> until, float seconds = 60f) =>
        Game.WaitUntil(() => { if (Play.IsRunning) Game.Teleport(Newest); return until(); }, seconds);

    static Vector3 SwitchStand(M_ButtonTamagochi button)
    {
        // 1.25 m in front of the switch, dropped to floor height so the teleport lands on the
        // ground.
        Vector3 stand = button.transform.position + button.transform.forward * 1.25f;
        stand.y = 0f;
        return stand;
    }

    static void AssertAngeredByFailure()
    {
        Assert.Equal(PetLogic.State.Angry, Game.Logic.CurrentState);
        Assert.Equal(PetLogic.AngerReason.ActivityFailed, Game.Logic.LastAngerReason);
        // 35 is the starting 50 less the 15 that a failed activity costs.
        Assert.Equal(35f, Game.Logic.Happiness);
    }

    [Fact]
    public void FeedBowlsCarriedToTheFoodTargetForEveryRoundMakeThePetHappy()
    {
        Begin(Need.Hunger);
        // PetLogic names its feed games Feed_0x; the minigame's empty id takes any of them.
        Assert.StartsWith("Feed_0", Game.Logic.ActiveMiniGameId);
        Assert.True(Feed.IsRunning);
        // Read once; the round text and the loop both use this count.
        int rounds = Feed.RequiredRounds;
        Assert.InRange(rounds, 2, 3);
        for (int round = 0; round < rounds; round++)
        {
            Game.WaitUntil(() => Feed.CurrentPhase == FeedPhase.FindingFood);
            Assert.Contains($"Find the food bowl\n  Round {round + 1} / {rounds}", Game.Screen);
            // The bowl is a child of its tile, so the parent gives the tile the player must stand
            // on.
            Transform bowlTile = Feed.ActiveBowl.transform.parent;
            Vector2Int start = CellOf(Game.Player.transform.position);
            if (round == 0)
            {
                // Before the bowl is carried, the target is not offered as an interactable and
                // pressing it leaves the phase unchanged.
                Assert.False(Press(Feed.TargetButton, FeedSpot));
                Assert.Equal(FeedPhase.FindingFood, Feed.CurrentPhase);
            }
            // By 1.5 s every obstacle has left rest: the player's start, bowl and feed spot stay joined
            // by tiles at rest, and no obstacle stands on or beside the three.
            Game.Wait(1.5f);
            Assert.True(Feed.ObstacleCount >= 4);
            Assert.Contains(Tiles, t => t.transform.localPosition.y > 1f);
            // Start, bowl and feed spot as (column, row) cells; the feed spot is always (4, 2).
            Vector2Int[] route = { start, CellOf(bowlTile.position), CellOf(FeedSpot) };
            // Assert.Subset passes when every route cell is among those reached over resting tiles
            // from the start.
            Assert.Subset(RestingTilesReached(route[0]), new HashSet<Vector2Int>(route));
            // Every route cell and each of its side neighbours inside the grid must be at rest.
            Assert.All(route.SelectMany(Around), c => Assert.Equal(0f, Game.Tile(c.y, c.x).transform.localPosition.y));
            Assert.True(Press(Feed.ActiveBowl, bowlTile.position));
            Assert.Equal(FeedPhase.CarryingFood, Feed.CurrentPhase);
            Assert.NotNull(Feed.CarriedBowl);
            // While a bowl is carried, no tile shows its FoodBowl.
            Assert.False(BowlShown);
            Assert.True(Press(Feed.TargetButton, FeedSpot));
            Assert.Equal(FeedPhase.Delivering, Feed.CurrentPhase);
            // Delivering lasts a while; CompletedRounds is checked only once it ends.
            Game.WaitUntil(() => Feed.CurrentPhase != FeedPhase.Delivering);
            Assert.Equal(round + 1, Feed.CompletedRounds);
        }
        Assert.False(Feed.IsRunning);
        Assert.Equal(PetLogic.State.Happy, Game.Logic.CurrentState);
        // 50 + 15 for a successful activity.
        Assert.Equal(65f, Game.Logic.Happiness);
        Assert.True(FloorAtRest);
        Assert.False(BowlShown);
        Assert.DoesNotContain("Round", Game.Screen);
    }

    [Fact]
    public void FeedRoundThatRunsOutOfTimeFailsAndPutsTheFloorBack()
    {
        Begin(Need.Hunger);
        Game.WaitUntil(() => Feed.CurrentPhase == FeedPhase.FindingFood);
        // The round clock starts between 10 and 15 s, so the 16 s wait below always outlasts it.
        Assert.InRange(Feed.TimeRemaining, 10f, 15f);
        Press(Feed.ActiveBowl, Feed.ActiveBowl.transform.parent.position);
        Assert.Equal(FeedPhase.CarryingFood, Feed.CurrentPhase);
        Game.WaitUntil(() => !Feed.IsRunning, 16f);
        AssertAngeredByFailure();
        // A timeout while carrying drops the bowl reference as well as the round.
        Assert.Null(Feed.CarriedBowl);
        Assert.True(FloorAtRest);
        Assert.False(BowlShown);
        // The carrying prompt leaves the screen with the failure.
        Assert.DoesNotContain("Bring the food", Game.Screen);
    }

    [Fact]
    public void FeedWithoutAReachableFoodTargetIsCancelledWithoutPenalty()
    {
        // Out of reach: no tile sees the target within 3 m, so no round can be planned.
        Begin(Need.Hunger, () => Game.Do("set FoodTarget position 5.6,6,0"));
        // 2 s gives the minigame time to try to plan and give up.
        Game.Wait(2f);
        Assert.False(Feed.IsRunning);
        Assert.Equal(PetLogic.State.Waiting, Game.Logic.CurrentState);
        // Cancelled without penalty: the happiness stays at its starting 50.
        Assert.Equal(50f, Game.Logic.Happiness);
        Assert.Contains(Game.Log, l => l.StartsWith("Warning") && l.Contains("No hay acceso visible"));
        Assert.True(FloorAtRest);

        // Removed while a round runs.
        Begin(Need.Hunger);
        Game.WaitUntil(() => Feed.CurrentPhase == FeedPhase.FindingFood);
        // By 1.5 s obstacles have risen, so the floor is not at rest when the target goes.
        Game.Wait(1.5f);
        Assert.False(FloorAtRest);
        UnityEngine.Object.Destroy(Feed.TargetButton.gameObject);
        Game.Wait(0.1f);
        Assert.False(Feed.IsRunning);
        Assert.Equal(PetLogic.State.Waiting, Game.Logic.CurrentState);
        // A fresh 15 s wait, barely started, and not whatever remained of the earlier wait.
        Assert.InRange(Game.Logic.StateTimeRemaining, 14.5f, 15f);
        Assert.Equal(50f, Game.Logic.Happiness);
        Assert.True(FloorAtRest);
        Assert.False(BowlShown);
    }

    [Fact]
    public void FeedPitLetsThePlayerFallToDeathAndStopsTheFeed()
    {
        Begin(Need.Hunger, () => Game.Do("set FloorLogic enablePits true"));
        Game.WaitUntil(() => Feed.CurrentPhase == FeedPhase.FindingFood);
        // A pit is a tile at or below -3 local y; the test waits up to 5 s for one to open.
        Game.WaitUntil(() => Tiles.Any(t => t.transform.localPosition.y <= -3f), 5f);
        S_Platform pit = Tiles.First(t => t.transform.localPosition.y <= -3f);
        Vector3 above = pit.transform.position;
        // Floor height above the pit, so the player drops through it.
        Game.Teleport(new Vector3(above.x, 0f, above.z));
        Game.WaitUntil(() => Game.Player.IsDead, 3f);
        Assert.False(Feed.IsRunning);
        // The player's death pauses the pet rather than failing the activity.
        Assert.True(Game.Pet.Paused);
        Assert.True(FloorAtRest);
        Assert.False(BowlShown);
    }

    [Fact]
    public void PlayFollowingTheLitPathToTheEndOfTheLastRoundMakesThePetHappy()
    {
        Begin(Need.Boredom);
        // The play game opens with a lead-in before its first step counts.
        Assert.True(Play.IsPreparing);
        int rounds = Play.RequiredPaths;
        Assert.InRange(rounds, 2, 3);
        // Following past the lead-in to step 2 means at least three path cells have been lit.
        Follow(() => !Play.IsPreparing && Play.CurrentPathStep == 2);
        Vector2Int newest = Play.CurrentPath[2];
        // Path cells are (column, row); Tile takes row first.
        Assert.True(Game.Tile(newest.y, newest.x).IsLightOn);
        Assert.Contains("Follow the lit path\n  Round 1 / " + rounds, Game.Screen);
        // Following the newest cell to the end of every round completes the game.
        Follow(() => !Play.IsRunning);
        Assert.Equal(rounds, Play.CompletedPaths);
        Assert.Equal(PetLogic.State.Happy, Game.Logic.CurrentState);
        Assert.Equal(65f, Game.Logic.Happiness);
        Assert.DoesNotContain(Tiles, t => t.IsLightOn);
        Assert.False(Alarm.isPlaying);
    }

    [Fact]
    public void PlayLeavingTheLitTrailLongerThanTheGraceFailsWithTheRedAlarm()
    {
        Begin(Need.Boredom);
        Vector3 start = Newest;
        // Far corner: more than 2.5 m from any lit tile while the path is short.
        Vector3 away = new Vector3(start.x > 0f ? -4f : 4f, 0f, start.z > 0f ? -4f : 4f);

        // Off the light during the lead-in: no failure, and the path waits for the player.
        Game.Teleport(away);
        // 3 s off the light during the lead-in neither fails nor advances the path.
        Game.Wait(3f);
        Assert.True(Play.IsPreparing);
        Assert.Equal(0, Play.CurrentPathStep);
        Follow(() => Play.CurrentPathStep == 1);

        // A step off shorter than the 0.35 s grace is forgiven.
        Game.Teleport(away);
        // 0.2 s is inside the 0.35 s grace, yet the warning is already on screen.
        Game.Wait(0.2f);
        Assert.Contains("Return to the lit path", Game.Screen);
        Game.Teleport(Newest);
        Game.Wait(0.1f);
        // Back on the trail in time, so the game keeps running.
        Assert.True(Play.IsRunning);
        Assert.Equal(PetLogic.State.InActivity, Game.Logic.CurrentState);

        Game.Teleport(away);
        // 0.5 s off the trail passes the 0.35 s grace and fails the round.
        Game.Wait(0.5f);
        Assert.False(Play.IsRunning);
        AssertAngeredByFailure();
        Assert.All(Tiles, t =>
        {
            Assert.True(t.IsLightOn);
            // On failure every tile is lit with an emission of red doubled.
            Assert.Equal(Color.red * 2f, Program.Emission(t));
        });
        Assert.True(Alarm.isPlaying);
    }

    [Fact]
    public void SleepSwitchTurnsTheLightsOffLowersTheTilesAndLaterRoundsStartDim()
    {
        Begin(Need.Sleepiness);
        int rounds = Sleep.RequiredRounds;
        Assert.InRange(rounds, 2, 3);
        for (int round = 0; round < rounds; round++)
        {
            Game.WaitUntil(() => Sleep.CurrentPhase == SleepPhase.Searching);
            // Raised tiles sit at local y 2; Approximately tolerates float drift after the rise.
            Assert.InRange(Sleep.RaisedTileCount, 3, 5);
            Assert.Equal(Sleep.RaisedTileCount, Tiles.Count(t => Mathf.Approximately(t.transform.localPosition.y, 2f)));
            Assert.Contains($"Turn off the lights\n  Round {round + 1} / {rounds}", Game.Screen);
            // Only the first round starts at full brightness.
            if (round == 0) Assert.Equal(1f, Lights.Brightness);
            else
            {
                // Later rounds start near 0.18 and brighten over the 15 s search.
                Assert.InRange(Lights.Brightness, 0.17f, 0.19f);
                Game.Wait(3f);
                // 0.18 + 0.82 * 3 / 15 ≈ 0.34, give or take the 0.025 flicker.
                Assert.InRange(Lights.Brightness, 0.3f, 0.38f);
            }
            M_ButtonTamagochi lightSwitch = Sleep.ActiveSwitch;
            Assert.True(Press(lightSwitch, SwitchStand(lightSwitch)));
            Assert.Equal(SleepPhase.Lowering, Sleep.CurrentPhase);
            // A pressed switch hides itself.
            Assert.False(lightSwitch.gameObject.activeSelf);
            // 0.3 s lets the blackout volume reach full weight.
            Game.Wait(0.3f);
            Assert.Equal(1f, Blackout);
            Assert.False(Lights.IsLightOn);
            Game.WaitUntil(() => Sleep.CurrentPhase != SleepPhase.Lowering);
            // Lowering ends with every tile back at 0.
            Assert.True(FloorAtRest);
        }
        // The last lowering ends the game within 6 s.
        Game.WaitUntil(() => !Sleep.IsRunning, 6f);
        Assert.Equal(PetLogic.State.Happy, Game.Logic.CurrentState);
        Assert.Equal(65f, Game.Logic.Happiness);
        Assert.True(Lights.IsLightOn);
        Game.Wait(0.3f);
        // The blackout fades back to 0 within 0.3 s once the lights return.
        Assert.Equal(0f, Blackout);
    }

    [Fact]
    public void WalkingIntoARaisedTileStopsAtItsSide()
    {
        Begin(Need.Sleepiness);
        Game.WaitUntil(() => Sleep.CurrentPhase == SleepPhase.Searching);
        // A raised tile with a resting tile south of it: walking north from there meets its side.
        Vector2Int cell = Enumerable.Range(5, 20).Select(i => new Vector2Int(i % 5, i / 5)).First(c =>
            Game.Tile(c.y, c.x).transform.localPosition.y > 1.9f && Game.Tile(c.y - 1, c.x).transform.localPosition.y == 0f);
        Vector3 raised = Game.Tile(cell.y, cell.x).transform.position;
        // 2 m south of the raised tile is the centre of the resting tile below it.
        Game.Teleport(new Vector3(raised.x, 0f, raised.z - 2f));
        // Holding w for 1 s is long enough to reach the raised tile's side.
        Game.Do("hold w 1");
        // The body's radius is 0.5 and the tile's south side is 1 from its centre.
        Assert.Equal(raised.z - 1.5f, Game.Player.transform.position.z, 3);
        // The player is stopped at the tile's side, neither climbing it nor falling.
        Assert.Equal(0f, Game.Player.transform.position.y, 3);
        Assert.False(Game.Player.IsDead);
    }

    [Fact]
    public void SleepSearchThatRunsOutOfTimeFailsAndRestoresTilesAndLights()
    {
        Begin(Need.Sleepiness);
        Game.WaitUntil(() => Sleep.CurrentPhase == SleepPhase.Searching);
        // The first round is finished here so the second round's dim start can be checked.
        Press(Sleep.ActiveSwitch, SwitchStand(Sleep.ActiveSwitch));
        Game.WaitUntil(() => Sleep.CurrentPhase == SleepPhase.Searching, 10f);
        Assert.True(Lights.Brightness < 0.5f);
        // The search clock reads a full 15 s as the round begins.
        Assert.Equal(15f, Sleep.TimeRemaining);
        Game.WaitUntil(() => !Sleep.IsRunning, 16f);
        AssertAngeredByFailure();
        Assert.True(FloorAtRest);
        // After the failure no tile shows its Switch.
        Assert.DoesNotContain(Tiles, t => t.transform.Find("Switch").gameObject.activeSelf);
        Assert.True(Lights.IsLightOn);
        Game.Wait(0.3f);
        Assert.Equal(0f, Blackout);
    }

    /// <summary>
    /// Each need's minigame runs through both theories below.
    /// </summary>
    public static TheoryData<Need> Needs => new TheoryData<Need> { Need.Hunger, Need.Boredom, Need.Sleepiness };

    /// <summary>Runs the minigame into its timed phase; returns its clock (game seconds that have run).</summary>
    static Func<float> RunToTimedPhase(Need need)
    {
        Begin(need);
        switch (need)
        {
            case Need.Hunger:
                Game.WaitUntil(() => Feed.CurrentPhase == FeedPhase.FindingFood);
                // Negated remaining time rises as time runs: 12 s left gives -12, and -11 one
                // second later.
                return () => -Feed.TimeRemaining;
            case Need.Boredom:
                Follow(() => Play.CurrentPathStep == 1);
                // Step count serves as the play clock. Each call also teleports the player onto
                // the newest cell, so callers must keep calling it or the player leaves the trail.
                return () => { if (Play.IsRunning) Game.Teleport(Newest); return Play.CurrentPathStep; };
            default:
                Game.WaitUntil(() => Sleep.CurrentPhase == SleepPhase.Searching);
                return () => -Sleep.TimeRemaining;
        }
    }

    [Theory, MemberData(nameof(Needs))]
    public void PauseFreezesTheMinigameAndSpeedScalesIt(Need need)
    {
        Func<float> clock = RunToTimedPhase(need);
        // The screen's Tiles line is saved so the floor can be compared after the pause.
        string floor = Game.Screen.Split('\n').First(l => l.StartsWith("Tiles"));
        // F2 opens the panel, pause is ticked, and F2 closes it again.
        Game.Do("press f2", "ui Pausar on", "press f2");
        float paused = clock();
        // Assert.False(a || b) needs both parts false: no prompt appears, and the phase has not
        // moved on.
        if (need == Need.Hunger) Assert.False(Press(Feed.ActiveBowl, Feed.ActiveBowl.transform.parent.position) || Feed.CurrentPhase != FeedPhase.FindingFood);
        if (need == Need.Sleepiness) Assert.False(Press(Sleep.ActiveSwitch, SwitchStand(Sleep.ActiveSwitch)) || Sleep.CurrentPhase != SleepPhase.Searching);
        // Play has no button, so the player stands on the newest cell.
        if (need == Need.Boredom) Game.Teleport(Newest);
        Game.Wait(3f);
        Assert.Equal(paused, clock());
        Assert.Equal(floor, Game.Screen.Split('\n').First(l => l.StartsWith("Tiles")));
        Assert.Equal(PetLogic.State.InActivity, Game.Logic.CurrentState);

        Game.Do("press f2", "ui Pausar off", "ui Velocidad 2", "press f2");
        float before = clock();
        // 60 frames of 1/60 s make about 1 s; clock() runs every frame to keep the play player on
        // the trail.
        for (int frame = 0; frame < 60; frame++) { Game.Wait(1f / 60f); clock(); }
        // At speed 2 the clock must rise by about 2 during that 1 s.
        Assert.InRange(clock() - before, 1.8f, 2.2f);
    }

    [Theory, MemberData(nameof(Needs))]
    public void RestartingThePetStopsTheRunningMinigameAndRestoresTheFloor(Need need)
    {
        RunToTimedPhase(need);
        if (need == Need.Sleepiness)
        {
            Press(Sleep.ActiveSwitch, SwitchStand(Sleep.ActiveSwitch));
            // 0.3 s is enough for the blackout to take hold before the restart.
            Game.Wait(0.3f);
            Assert.False(Lights.IsLightOn);
        }
        else Game.Wait(1.5f);
        // Play changes lit tiles; feed and sleep move tiles away from rest.
        Assert.True(need == Need.Boredom ? Tiles.Any(t => t.IsLightOn) : !FloorAtRest);

        Game.Do("press f2", "ui REINICIAR MASCOTA");
        // The restart stops whichever minigame was running at once.
        Assert.False(Feed.IsRunning || Play.IsRunning || Sleep.IsRunning);
        Assert.Equal(PetLogic.State.Waiting, Game.Logic.CurrentState);
        Assert.Equal(50f, Game.Logic.Happiness);
        Assert.True(FloorAtRest);
        Assert.False(BowlShown);
        Assert.DoesNotContain(Tiles, t => t.IsLightOn);
        Assert.True(Lights.IsLightOn);
        // A second later nothing has restarted, and the blackout has faded out.
        Game.Wait(1f);
        Assert.False(Feed.IsRunning || Play.IsRunning || Sleep.IsRunning);
        Assert.Equal(0f, Blackout);
    }

    // The feed's own case is the pit above.
    [Theory, InlineData(Need.Boredom), InlineData(Need.Sleepiness)]
    public void TheDeadPlayerStopsTheRunningMinigame(Need need)
    {
        RunToTimedPhase(need);
        // Debug kill through the player's menu, outside any minigame rule.
        Game.Do("menu Player Test death");
        Assert.True(Game.Player.IsDead);
        Assert.False(Play.IsRunning || Sleep.IsRunning);
        Assert.True(FloorAtRest);
        Assert.DoesNotContain(Tiles, t => t.IsLightOn);
        // The state stays InActivity while the pet is paused, and nothing is resolved.
        Assert.Equal(PetLogic.State.InActivity, Game.Logic.CurrentState);
        Assert.True(Game.Pet.Paused);
    }
}
