/*
 * Tests the pet two ways: through the running scene and debug panel via Game's scripted input and
 * screen text, and through PetLogic objects driven directly with Tick, TryAction and
 * CompleteActivity. The numbers come from the default settings seen here: a 15 s wait, 2 s angry
 * and 8 s retaliating. Happiness changes by -10 for a wrong action or timeout, -15 for a failure
 * and +15 for a success, clamped to 0..100, and reaching 100 completes the pet. The direct tests
 * pin down event order, queued restarts, id checks and input validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Need = PetLogic.Need;
using Result = PetLogic.ActivityResult;
using State = PetLogic.State;

/// <summary>The pet's cycle, care actions, activity results and debug panel, and PetLogic's rules.</summary>
public class PetTests
{
    /// <summary>
    /// The screen is read once, and every text must appear in that same snapshot.
    /// </summary>
    static void Shows(params string[] texts) { string screen = Game.Screen; foreach (string text in texts) Assert.Contains(text, screen); }
    /// <summary>
    /// Passed as setup where the floor's minigames are not needed; these tests settle activities
    /// with the panel's result buttons.
    /// </summary>
    static void HidesFloor() => Game.Floor.gameObject.SetActive(false);
    /// <summary>
    /// A care action with the same numeric value as the need is the right one.
    /// </summary>
    static PetLogic.CareAction Right(Need need) => (PetLogic.CareAction)(int)need;
    /// <summary>
    /// The next value modulo 3 is never the right one: need 2 gives action 0.
    /// </summary>
    static PetLogic.CareAction Wrong(Need need) => (PetLogic.CareAction)(((int)need + 1) % 3);

    [Fact]
    public void PetCycleTimesOutIntoAngerRetaliatesAndDrawsTheNextNeed()
    {
        Game.Start(setup: HidesFloor);
        Need first = Game.Logic.ActiveNeed.Value;
        Shows("Estado: Waiting", "Ciclo: 1", "Respuesta correcta (debug): " + Game.RightButton(first));
        // 0.1 s passed in Start; the 15 s wait ends 0.2 s after this.
        Game.Wait(14.7f);
        Shows("Estado: Waiting");
        // 0.4 s crosses the timeout: 50 - 10 = 40 happiness.
        Game.Wait(0.4f);
        Shows("Estado: Angry", "Motivo del enojo: Timeout", "FELICIDAD · 40 / 100");
        Game.Wait(2f);
        Shows("Estado: Retaliating", "REPRESALIA solicitada · Timeout");
        // Together with the 2 s above, this covers the 8 s retaliation, and the next cycle begins.
        Game.Wait(8f);
        Need second = Game.Logic.ActiveNeed.Value;
        // The next need never repeats the previous one.
        Assert.NotEqual(first, second);
        Shows("Estado: Waiting", "Ciclo: 2", "Motivo del enojo: —", "Respuesta correcta (debug): " + Game.RightButton(second));
    }

    [Fact]
    public void RightCareActionStartsItsMiniGameAndAWrongOneAngers()
    {
        Game.StartWithNeed(Need.Hunger);
        Game.Do("ui " + Game.RightButton(Need.Hunger), "wait 0.1");
        Shows("Estado: InActivity", "Acción: Feed", "Minijuego: Feed_0");
        Assert.True(Game.Floor.GetComponent<S_PetFeedMiniGame>().IsRunning);
        Assert.False(Game.Floor.GetComponent<S_PetPlayPathMiniGame>().IsRunning);
        Assert.False(Game.Floor.GetComponent<S_PetSleepMiniGame>().IsRunning);

        // Restarting with the same need gives a clean pet for the wrong-action case.
        Game.StartWithNeed(Need.Hunger);
        Game.Do("ui " + Game.WrongButton(Need.Hunger), "wait 0.1");
        // A wrong action angers at once and starts no activity.
        Shows("Estado: Angry", "Motivo del enojo: WrongAction", "FELICIDAD · 40 / 100", "Activity ID: —");
        Assert.False(Game.Floor.GetComponent<S_PetPlayPathMiniGame>().IsRunning);
    }

    [Fact]
    public void ActivityResultsCancelWaitFailAngerSucceedPleaseAndReachVictory()
    {
        Game.Start(setup: () => { HidesFloor(); Game.Do("set Pet settings.InitialHappiness 90"); });
        string right = Game.RightButton(Game.Logic.ActiveNeed.Value);
        // 5 s of the wait spent, so a cancel that kept the rest would leave about 10 s.
        Game.Wait(5f);
        // The panel's cancel returns to Waiting with a fresh 15 s, not the 10 s that was left.
        Game.Do("ui " + right, "ui CANCELAR", "wait 0.1");
        Shows("Estado: Waiting", "Respuesta correcta (debug): " + right, "FELICIDAD · 90 / 100");
        Assert.InRange(Game.Logic.StateTimeRemaining, 14.8f, 15f);

        // Failure: 90 - 15 = 75.
        Game.Do("ui " + right, "ui FALLO", "wait 0.1");
        Shows("Estado: Angry", "Motivo del enojo: ActivityFailed", "FELICIDAD · 75 / 100");
        // 2 s angry, 8 s retaliating.
        Game.Wait(10f);

        // Success: 75 + 15 = 90.
        Game.Do("ui " + Game.RightButton(Game.Logic.ActiveNeed.Value), "ui ÉXITO", "wait 0.1");
        Shows("Estado: Happy", "FELICIDAD · 90 / 100");
        Game.Wait(2f);

        // 90 + 15 would be 105, so the clamp stops it at 100 and the pet completes.
        Game.Do("ui " + Game.RightButton(Game.Logic.ActiveNeed.Value), "ui ÉXITO", "wait 0.1");
        Shows("OBJETIVO COMPLETADO", "Estado: Completed", "FELICIDAD · 100 / 100", "VICTORIA");
        // Completed is final: 20 s later nothing has moved on.
        Game.Wait(20f);
        Assert.Equal(State.Completed, Game.Logic.CurrentState);
    }

    [Fact]
    public void DebugPanelFollowsThePetAndItsButtonsPauseStepSpeedRestartClearAndF2Hides()
    {
        Game.Start();
        Assert.False(Game.Player.enabled);
        // Stepping is offered only while paused.
        Shows("SIMULACIÓN EN CURSO", "[AVANZAR 1 SEGUNDO · requiere pausa] (disabled)");

        Game.Do("ui Pausar on");
        float paused = Game.Logic.StateTimeRemaining;
        Game.Wait(1f);
        Assert.Equal(paused, Game.Logic.StateTimeRemaining);
        Shows("SIMULACIÓN PAUSADA", "[x] Pausar simulación");
        // Each step advances exactly 1 s.
        Game.Do("ui AVANZAR", "ui AVANZAR", "wait 0.2");
        Assert.Equal(paused - 2f, Game.Logic.StateTimeRemaining, 3);
        // The panel shows state time with one decimal.
        Shows("Tiempo del estado: " + (paused - 2f).ToString("0.0") + " s");

        Game.Do("ui Velocidad 2", "ui Pausar off");
        float running = Game.Logic.StateTimeRemaining;
        Game.Wait(1f);
        // At speed 2, 1 s of waiting uses 2 s of state time.
        Assert.Equal(running - 2f, Game.Logic.StateTimeRemaining, 3);
        Shows("Velocidad: 2");

        Game.Do("ui " + Game.WrongButton(Game.Logic.ActiveNeed.Value), "wait 0.1");
        Shows("Estado: Angry", "FELICIDAD · 40 / 100");
        // Restart resets the happiness, the cycle count and the anger reason.
        Game.Do("ui REINICIAR", "wait 0.1");
        Shows("Estado: Waiting", "FELICIDAD · 50 / 100", "Ciclo: 1", "Motivo del enojo: —");

        // The log still holds the earlier transition until it is cleared.
        Shows("Estado → Angry");
        Game.Do("ui LIMPIAR");
        // Clearing also removes the connection line written at start.
        Assert.DoesNotContain("Conectado a PetLogic", Game.Screen);
        Assert.DoesNotContain("Estado → Angry", Game.Screen);

        Game.Do("press f2");
        Assert.DoesNotContain("PET / LABORATORIO", Game.Screen);
        Assert.True(Game.Player.enabled);
        // Hiding the panel hands input back to the player and locks the cursor.
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Game.Do("hold w 0.5");
        Assert.True(Game.Player.transform.position.z > 2.5f, "the player walks once the panel is hidden");
    }

    [Fact]
    public void CareActionsAndResultsWaitWhileThePetIsPausedOrStopped()
    {
        Game.Start(setup: HidesFloor);
        string right = Game.RightButton(Game.Logic.ActiveNeed.Value);
        // Care buttons pressed while paused or at speed 0 are ignored.
        Game.Do("ui Pausar on", "ui " + right, "ui Pausar off", "ui Velocidad 0", "ui " + right);
        Assert.Equal(State.Waiting, Game.Logic.CurrentState);
        // The action counts at speed 1, but a result sent at speed 0 is ignored.
        Game.Do("ui Velocidad 1", "ui " + right, "ui Velocidad 0", "ui ÉXITO");
        Assert.Equal(State.InActivity, Game.Logic.CurrentState);
        Game.Do("ui Velocidad 1", "ui ÉXITO");
        Assert.Equal(State.Happy, Game.Logic.CurrentState);
    }

    [Fact]
    public void CompletionsAreAcceptedOnlyForTheCurrentActivityId()
    {
        // Equal second arguments give the same first need, as the queued-restart test relies on.
        var pet = new PetLogic(new PetLogic.Settings(), 1);
        var cancelled = new List<int>();
        pet.ActivityCancellationRequested += cancelled.Add;
        var right = Right(pet.ActiveNeed.Value);
        Assert.True(pet.TryAction(right));
        int first = pet.ActiveActivityId.Value;
        // An id that was never issued is rejected.
        Assert.False(pet.CompleteActivity(first + 1, Result.Success));
        Assert.True(pet.CompleteActivity(first, Result.Cancelled));
        // Once an activity is settled, its id is spent.
        Assert.False(pet.CompleteActivity(first, Result.Success));

        Assert.True(pet.TryAction(right));
        int second = pet.ActiveActivityId.Value;
        Assert.NotEqual(first, second);
        Assert.False(pet.CompleteActivity(first, Result.Failure));
        // An unknown result throws even for a stale id, so the value is checked before the id.
        Assert.Throws<ArgumentOutOfRangeException>(() => pet.CompleteActivity(first, (Result)7));

        // A restart cancels the running activity; its id never comes back.
        pet.Initialize(new PetLogic.Settings(), 1);
        Assert.Equal(new[] { second }, cancelled);
        Assert.True(pet.TryAction(Right(pet.ActiveNeed.Value)));
        Assert.DoesNotContain(pet.ActiveActivityId.Value, new[] { first, second });
        // A pre-restart id is still refused, and the running activity is left untouched.
        Assert.False(pet.CompleteActivity(first, Result.Success));
        Assert.Equal(State.InActivity, pet.CurrentState);
        Assert.Equal(50f, pet.Happiness);
    }

    [Fact]
    public void CareActionsCountOnlyWhileWaiting()
    {
        var pet = new PetLogic(new PetLogic.Settings(), 1);
        var right = Right(pet.ActiveNeed.Value);
        Assert.True(pet.TryAction(right));
        // Rejected during an activity, without anger.
        Assert.False(pet.TryAction(Wrong(pet.ActiveNeed.Value)));
        Assert.Equal(State.InActivity, pet.CurrentState);
        pet.CompleteActivity(pet.ActiveActivityId.Value, Result.Failure);
        // Angry: the right action is rejected too.
        Assert.False(pet.TryAction(right));
        // 2.5 s passes the 2 s anger.
        pet.Tick(2.5f);
        Assert.Equal(State.Retaliating, pet.CurrentState);
        Assert.False(pet.TryAction(Wrong(pet.ActiveNeed.Value)));
        // Still 50 - 15, since rejected actions cost nothing.
        Assert.Equal(35f, pet.Happiness);
        Assert.Throws<ArgumentOutOfRangeException>(() => pet.TryAction((PetLogic.CareAction)9));

        // Starting at 100 completes the pet at once; it takes no action and has no need.
        var done = new PetLogic(new PetLogic.Settings { InitialHappiness = 100f }, 1);
        Assert.False(done.TryAction(PetLogic.CareAction.Feed));
        done.Tick(100f);
        Assert.Equal(State.Completed, done.CurrentState);
        Assert.Null(done.ActiveNeed);
    }

    [Fact]
    public void HappinessStaysBetweenZeroAndHundred()
    {
        var low = new PetLogic(new PetLogic.Settings { InitialHappiness = 5f }, 1);
        // 5 - 10 clamps to 0.
        low.TryAction(Wrong(low.ActiveNeed.Value));
        Assert.Equal(0f, low.Happiness);

        var high = new PetLogic(new PetLogic.Settings { InitialHappiness = 95f }, 1);
        int victories = 0;
        high.Victory += () => victories++;
        high.TryAction(Right(high.ActiveNeed.Value));
        // 95 + 15 clamps to 100, completes the pet and raises Victory once.
        high.CompleteActivity(high.ActiveActivityId.Value, Result.Success);
        Assert.Equal(100f, high.Happiness);
        Assert.Equal(State.Completed, high.CurrentState);
        Assert.Equal(1, victories);

        var over = new PetLogic();
        // Subscribed before Initialize, so the victory raised inside Initialize is counted.
        over.Victory += () => victories++;
        over.Initialize(new PetLogic.Settings { InitialHappiness = 250f }, 1);
        Assert.Equal(100f, over.Happiness);
        Assert.Equal(State.Completed, over.CurrentState);
        Assert.Equal(0, over.CycleNumber);
        // One victory from each pet.
        Assert.Equal(2, victories);
    }

    [Fact]
    public void InvalidSettingsAndTimesThrowAndLeaveTheRunningPetAlone()
    {
        var pet = new PetLogic(new PetLogic.Settings(), 1);
        Need need = pet.ActiveNeed.Value;
        // Blank ids, duplicate ids and empty lists are rejected as arguments; NaN and infinite
        // numbers are out of range.
        Assert.Throws<ArgumentException>(() => pet.Initialize(new PetLogic.Settings { HungerMiniGames = new[] { "Feed_01", " " } }));
        Assert.Throws<ArgumentException>(() => pet.Initialize(new PetLogic.Settings { BoredomMiniGames = new[] { "Play_01", "Play_01" } }));
        Assert.Throws<ArgumentException>(() => pet.Initialize(new PetLogic.Settings { SleepinessMiniGames = new string[0] }));
        Assert.Throws<ArgumentOutOfRangeException>(() => pet.Initialize(new PetLogic.Settings { WaitingDuration = float.NaN }));
        Assert.Throws<ArgumentOutOfRangeException>(() => pet.Initialize(new PetLogic.Settings { InitialHappiness = float.PositiveInfinity }));
        Assert.Throws<ArgumentOutOfRangeException>(() => pet.Tick(float.NaN));
        // Failed calls leave the running pet exactly as it was, including a full 15 s wait.
        Assert.Equal(State.Waiting, pet.CurrentState);
        Assert.Equal(need, pet.ActiveNeed);
        Assert.Equal(15f, pet.StateTimeRemaining);
    }

    [Fact]
    public void ARestartAskedFromAnEventHandlerIsQueuedAndTheLatestWins()
    {
        var pet = new PetLogic(new PetLogic.Settings(), 1);
        bool restarted = false;
        pet.StateChanged += state =>
        {
            // Acts only on the first Angry; the restarted pet can anger again.
            if (state != State.Angry || restarted) return;
            restarted = true;
            pet.Initialize(new PetLogic.Settings { InitialHappiness = 20f }, 2);
            // Both restarts are queued, and the second replaces the first.
            pet.Initialize(new PetLogic.Settings { InitialHappiness = 70f }, 3);
        };
        // The wrong action is still reported as accepted before the queued restart runs.
        Assert.True(pet.TryAction(Wrong(pet.ActiveNeed.Value)));
        Assert.Equal(State.Waiting, pet.CurrentState);
        Assert.Equal(70f, pet.Happiness);
        Assert.Equal(1, pet.CycleNumber);
        Assert.Null(pet.LastAngerReason);
        // The need matches a fresh pet built with 3, so the last restart's arguments were used.
        Assert.Equal(new PetLogic(new PetLogic.Settings(), 3).ActiveNeed, pet.ActiveNeed);

        // Restarting on entering Retaliating drops its retaliation and the rest of the tick.
        var other = new PetLogic(new PetLogic.Settings(), 1);
        int retaliations = 0;
        var states = new List<State>();
        other.RetaliationRequested += reason => retaliations++;
        other.StateChanged += state => { states.Add(state); if (state == State.Retaliating) other.Initialize(new PetLogic.Settings(), 1); };
        // 15 s waiting, 2 s angry, 3 s retaliating, 5 s more.
        other.Tick(25f);
        // The restart dropped the retaliation request that would have followed the state change.
        Assert.Equal(0, retaliations);
        Assert.Equal(new[] { State.Angry, State.Retaliating, State.Waiting }, states);
        Assert.Equal(State.Waiting, other.CurrentState);
        // The 5 s left in the tick were not spent, so the wait is a full 15 s.
        Assert.Equal(15f, other.StateTimeRemaining);
        Assert.Equal(50f, other.Happiness);
    }

    [Fact]
    public void OneTickCrossesSeveralStatesAndZeroDurationsDoNotSpin()
    {
        var pet = new PetLogic(new PetLogic.Settings { AngryDuration = 2f, RetaliationDuration = 3f }, 1);
        var states = new List<State>();
        pet.StateChanged += states.Add;
        // 15 s waiting + 2 s angry leaves 1 s used of the 3 s retaliation, so 2 s remains.
        pet.Tick(18f);
        Assert.Equal(new[] { State.Angry, State.Retaliating }, states);
        Assert.Equal(2f, pet.StateTimeRemaining);

        var instant = new PetLogic(new PetLogic.Settings { WaitingDuration = 0f, AngryDuration = 0f, RetaliationDuration = 0f }, 1);
        // With all durations 0, a tick runs one cycle into cycle 2 and stops instead of looping
        // forever.
        instant.Tick(1f);
        Assert.Equal(State.Waiting, instant.CurrentState);
        Assert.Equal(2, instant.CycleNumber);
    }

    [Fact]
    public void BagsDealEveryItemOnceARoundAndNeverRepeatAcrossRounds()
    {
        var pet = new PetLogic(new PetLogic.Settings { WaitingDuration = 1f, AngryDuration = 1f, RetaliationDuration = 1f }, 5);
        var needs = new List<Need> { pet.ActiveNeed.Value };
        // Each 3 s tick runs one whole timed-out cycle.
        for (int i = 0; i < 59; i++) { pet.Tick(3f); needs.Add(pet.ActiveNeed.Value); }
        AssertRounds(needs, 3);

        Need need = pet.ActiveNeed.Value;
        // Three hunger minigames and two for each other need; the bag size follows.
        int size = need == Need.Hunger ? 3 : 2;
        var games = new List<string>();
        for (int i = 0; i < 30; i++)
        {
            pet.TryAction(Right(need));
            games.Add(pet.ActiveMiniGameId);
            // Cancelling returns the pet to Waiting with the same need, so the next draw is for
            // the same need.
            pet.CompleteActivity(pet.ActiveActivityId.Value, Result.Cancelled);
        }
        AssertRounds(games, size);
    }

    static void AssertRounds<T>(List<T> draws, int size)
    {
        // Whole chunks only: 60 draws of size 3 give 20 chunks, each of distinct items; a trailing
        // partial chunk is skipped.
        for (int round = 0; round + size <= draws.Count; round += size)
            Assert.Equal(size, draws.Skip(round).Take(size).Distinct().Count());
        // Neighbours differ even across chunk borders, so a new round never starts with the last
        // item drawn.
        for (int i = 1; i < draws.Count; i++) Assert.NotEqual(draws[i - 1], draws[i]);
    }
}
