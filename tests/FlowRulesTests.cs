/*
 * Checks the rules under the run's flow by driving a scene booted directly, without a script of
 * typed lines. Most bodies run through GameRun.Call and move the clock with Frames. They then
 * assert on GameFlowUI's view, the driver's end reason, the order in which GameSystemRegistry
 * calls its systems, or the reasons a GameEndConditionWatcher reports. The registry test logs
 * through the Probe class's shared list. The end-condition test sets the DataManager flags before
 * each Begin, so every watch starts under known rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static GameRun;
using ZalroFen;
using Reason = GameDriver.GameEndReason;

// The rules the run's flow rests on: flow requests, end reasons, clear rewards, the system registry and
// the end-condition flags.
public class FlowRulesTests
{
    [Fact]
    public void FlowRequestsAreKeptBeforeTheWaitAndRefusedDuringATransitionAndAfterExit()
        => new GameRun().Call(typeof(FlowRulesTests), nameof(FlowRequestsBody));

    private static void FlowRequestsBody()
    {
        Scene scene = Boot();
        scene.Driver.RequestStartGame(); // before the driver waits for requests
        // Two seconds later the kept request has run and the view is in game.
        Frames(2);
        Assert.Equal(GameFlowUI.ViewState.InGame, scene.FlowUI.Current);

        scene.Driver.RequestReturnToTitle(); // during the run's transition: refused, not kept for later
        // The end request still goes through, so the run reaches the result.
        scene.Driver.RequestGameEnd(Reason.TooManyOrderCancels);
        Frames(4);
        Assert.Equal(GameFlowUI.ViewState.Result, scene.FlowUI.Current);

        // After Exit, a new start is refused and the view stays on the result.
        scene.Driver.RequestExit();
        Frames(0.1);
        scene.Driver.RequestStartGame();
        Frames(1);
        Assert.Equal(GameFlowUI.ViewState.Result, scene.FlowUI.Current);
    }

    [Fact]
    public void TheFirstEndReasonOfARunWins()
    {
        string output = new GameRun().Call(typeof(FlowRulesTests), nameof(FirstEndReasonBody));
        // The missing timeline logged is the TooManyToiletBreaks ending, which shows that reason
        // was the one played.
        Assert.Contains("Timeline not found: EndingTooManyToiletBreaks", output);
    }

    private static void FirstEndReasonBody()
    {
        Scene scene = Boot();
        scene.Driver.RequestStartGame();
        Frames(5); // past the opening: the watcher runs
        // None is no end and claims nothing. The toilet-break reason is the first real one, so the
        // full gauge and the level 6 toilet request that follow are ignored.
        scene.Driver.RequestGameEnd(Reason.None);
        scene.Driver.RequestGameEnd(Reason.TooManyToiletBreaks);
        scene.Gauge.Set(100f);
        scene.Driver.RequestGameEnd(Reason.HypnosisLevel6Toilet);
        Frames(1);
        Assert.Equal(Reason.TooManyToiletBreaks, scene.Driver.EndReason);
        Assert.Equal(GameFlowUI.ViewState.Result, scene.FlowUI.Current);
    }

    [Fact]
    public void OnlyClearingTheHighestUnlockedLevelBelowTheCapUnlocksTheNext()
    {
        // Saved(level, max) starts from a save at that level with that highest unlocked level; 28
        // s after Play the run has timed out as a clear.
        string Level(int level, int max) => Shows(new GameRun().Saved(level, max).Play("wait 1", "click PlayButton", "wait 28", "show"))[0]["level"];

        // Clearing level 2 when 3 is already unlocked leaves 2/3.
        Assert.Equal("2/3", Level(2, 3));
        // At the cap of 6, clearing level 6 unlocks nothing more.
        Assert.Equal("6/6", Level(6, 6));
    }

    [Fact]
    public void TheRegistryCollectsNestedRootsOnceSkipsItsOwnerAndHonoursInactiveObjects()
    {
        string output = new GameRun().Call(typeof(FlowRulesTests), nameof(RegistryBody));
        // Hidden (an inactive object) and Off (a disabled component) are both called when inactive
        // objects count. Each system is called once, and Root's own Probe never, as the owner
        // passed to Rebuild.
        Assert.Contains("with inactive: init Child Hidden Off reset Child Hidden Off tick Child Hidden Off", output);
        // Without includeInactive both Hidden and Off drop out.
        Assert.Contains("active only: init Child reset Child tick Child", output);
        // Without includeRootItself the listed root Child is skipped and only what lies under it
        // remains.
        Assert.Contains("children only: init Hidden reset Hidden tick Hidden", output);
    }

    private static void RegistryBody()
    {
        var root = new GameObject("Root", typeof(GameSystemRegistry), typeof(Probe));
        var child = new GameObject("Child", typeof(Probe));
        var hidden = new GameObject("Hidden", typeof(Probe));
        var off = new GameObject("Off", typeof(Probe));
        child.transform.SetParent(root.transform, false);
        hidden.transform.SetParent(child.transform, false);
        off.transform.SetParent(root.transform, false);
        hidden.SetActive(false);
        off.GetComponent<Probe>().enabled = false;
        var registry = root.GetComponent<GameSystemRegistry>();
        // The child is a root of its own too, inside the first one.
        Scene.Set(registry, "systems", new List<MonoBehaviour> { root.GetComponent<Probe>(), child.GetComponent<Probe>() });

        void Run(string label)
        {
            Probe.Log.Clear();
            // The owner passed here is left out of the registry.
            registry.Rebuild(root.GetComponent<Probe>());
            registry.Rebuild(root.GetComponent<Probe>()); // a second rebuild registers nothing twice
            Probe.Log.Add("init");
            registry.InitAll();
            Probe.Log.Add("reset");
            registry.ResetAllForNewGame();
            Probe.Log.Add("tick");
            _ = registry.TickAllAsync(CancellationToken.None); // the probes tick at once
            Console.WriteLine(label + ": " + string.Join(" ", Probe.Log));
        }

        Run("with inactive");
        Scene.Set(registry, "includeInactive", false);
        Run("active only");
        Scene.Set(registry, "includeInactive", true);
        Scene.Set(registry, "includeRootItself", false);
        Scene.Set(registry, "systems", new List<MonoBehaviour> { child.GetComponent<Probe>() });
        Run("children only");
    }

    private sealed class Probe : MonoBehaviour, IInitializable, IResettable, ITickableAsync
    {
        /// <summary>
        /// Shared by every probe and cleared at each Run, so the log holds one label's calls in
        /// order.
        /// </summary>
        public static readonly List<string> Log = new List<string>();
        public void Init() => Log.Add(name);
        public void ResetForNewGame() => Log.Add(name);
        public UniTask TickAsync(CancellationToken token)
        {
            Log.Add(name);
            return UniTask.CompletedTask;
        }
    }

    [Fact]
    public void EndConditionsFollowTheLevelAndTheInvincibleAndTimeLimitFlags()
        => new GameRun().Call(typeof(FlowRulesTests), nameof(EndConditionsBody));

    private static void EndConditionsBody()
    {
        Scene scene = Boot();
        Frames(0.1);
        Scene.Set(scene.Timer, "timeLimit", 0f); // the next tick is the time-up
        CustomerOrder customer = scene.Customers[0];
        // With 2 as the last argument, the second cancel of a watch ends it, as the counts below
        // show.
        var watcher = new GameEndConditionWatcher(scene.Timer, scene.Gauge, scene.Named["World"].GetComponent<CustomerOrderManager>(), 2);
        int cancels = 0;

        // Begins a watch under the given rules, fires one condition and returns the end it asked for.
        Reason Fire(int level, bool invincible, bool ignoreTimeLimit, Action condition)
        {
            DataManager.PlayData.level = level;
            DataManager.SystemData.m_invincibleMode = invincible;
            DataManager.SystemData.m_ignoreTimeLimitGameOver = ignoreTimeLimit;
            scene.Gauge.Set(0f);
            Reason reason = Reason.None;
            // Each Begin starts a new watch: the end handler keeps the reason, and the cancel
            // handler keeps the latest count.
            watcher.Begin(r => reason = r, (current, max) => cancels = current);
            condition();
            return reason;
        }
        // Reset, then one tick: with the limit at zero, that tick is the time-up.
        Action timeUp = () => { scene.Timer.ResetForNewGame(); scene.Timer.TickAsync(CancellationToken.None); };
        Action full = () => scene.Gauge.Set(100f);
        // Placing an order and letting it time out is one cancel.
        Action cancel = () => { customer.PlaceOrder(); customer.Timeout(); };
        Action threeCancels = () => { cancel(); cancel(); cancel(); };

        Assert.Equal(Reason.TimeUp, Fire(1, false, false, timeUp));
        Assert.Equal(Reason.PeeGaugeMaxed, Fire(1, false, false, full));
        Assert.Equal(Reason.None, Fire(1, false, false, cancel));
        // The second of the three cancels ends the run, so the third is not counted.
        Assert.Equal(Reason.TooManyOrderCancels, Fire(1, false, false, threeCancels));
        Assert.Equal(2, cancels); // no counting once the run has ended

        // In invincible mode none of the three conditions ends the run.
        Assert.Equal(Reason.None, Fire(1, true, false, timeUp));
        Assert.Equal(Reason.None, Fire(1, true, false, full));
        Assert.Equal(Reason.None, Fire(1, true, false, threeCancels));
        Assert.Equal(3, cancels); // counted all the same

        // Ignoring the time limit stops only the time-up; a full gauge still ends the run.
        Assert.Equal(Reason.None, Fire(1, false, true, timeUp));
        Assert.Equal(Reason.PeeGaugeMaxed, Fire(1, false, true, full));

        // At level 6 a full gauge no longer ends the run, but time-up still does.
        Assert.Equal(Reason.None, Fire(6, false, false, full));
        Assert.Equal(Reason.TimeUp, Fire(6, false, false, timeUp));
    }

    private static Scene Boot()
    {
        // A Mouse is created before the scene is built, and the scene's roots are loaded straight
        // into the EngineLoop.
        new Mouse();
        Scene scene = Scene.Build();
        EngineLoop.LoadScene(scene.Roots.ToArray());
        return scene;
    }
}
