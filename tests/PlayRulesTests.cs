// The rules play rests on: an order's timeout, blink and chance; the level rules at and off their level.
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using static GameRun;
using static PlayTests;
using Object = UnityEngine.Object;

public class PlayRulesTests
{
    [Fact]
    public void AnOrderComesByChanceBlinksNearItsTimeoutAndThenCancels() => new GameRun().Call(typeof(PlayRulesTests), nameof(OrderBody));

    private static void OrderBody()
    {
        // Only the sure customer draws this sprite; the zero-chance one gets its own, so every
        // counted flip belongs to the sure customer's order.
        var sprite = new GameObject("Order", typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
        CustomerOrder Customer(float chance)
        {
            var order = new GameObject("Customer", typeof(CustomerOrder)).GetComponent<CustomerOrder>();
            Scene.Set(order, "orderSprite", chance > 0f ? sprite : new GameObject("Order", typeof(SpriteRenderer)).GetComponent<SpriteRenderer>());
            Scene.Set(order, "minOrderIntervalSec", 4f);
            Scene.Set(order, "maxOrderIntervalSec", 8f);
            Scene.Set(order, "orderTimeoutSec", 20f);
            Scene.Set(order, "orderChance", chance);
            order.Init();
            return order;
        }
        CustomerOrder sure = Customer(1f), never = Customer(0f);
        int timeouts = 0, toggles = 0, neverOrders = 0;
        sure.OnTimedOut += _ => timeouts++;
        never.OnOrdered += _ => neverOrders++;
        // Tick advances the clock frame by frame. Each frame it ticks both customers, counts flips
        // of the shared sprite and runs the optional check.
        void Tick(double sec, Action each = null) => Frames(sec, () =>
        {
            bool shown = sprite.enabled;
            sure.TickAsync(default);
            never.TickAsync(default);
            if (shown != sprite.enabled) toggles++;
            each?.Invoke();
        });

        // The first order within 0.6 of the interval (2.4–4.8 s).
        Tick(2.35);
        // At 2.35 s, just short of the earliest 2.4 s, there is no order; at 4.85 s, past the
        // latest 4.8 s, there is one.
        Assert.False(sure.HasOrder);
        Tick(2.5);
        Assert.True(sure.HasOrder);
        // 30 % of the 20 s timeout is 6 s, so ticking until 6.1 s remain stays in the steady part.
        float left = sure.RemainingTimeout;
        // Shown steadily until 30 % of the timeout is left, then blinking every 0.25 s until it times out.
        Tick(left - 6.1, () => Assert.True(sprite.enabled));
        toggles = 0;
        Tick(6.2);
        // 6 s of blinking at one flip per 0.25 s is about 24 flips; the range allows for frame
        // timing.
        Assert.InRange(toggles, 20, 26);
        Assert.Equal((false, false, 1), (sure.HasOrder, sprite.enabled, timeouts));
        // The next order waits a whole interval (4–8 s); a zero chance never orders.
        Tick(3.9);
        Assert.False(sure.HasOrder);
        Assert.Equal(0, neverOrders);
    }

    [Fact]
    public void Level2PoolsTheWalkingIncreaseUntilSheStops()
    {
        // Shows come before walking, after 2 s of walking right, and 0.1 s after stopping.
        string[] lines = Lines(Start, "show", "press Move 1 0", "wait 2", "show", "release Move", "wait 0.1", "show");
        var at = Shows(new GameRun().Saved(2, 2).Play(lines));
        var off = Shows(new GameRun().Play(lines));

        // Walking 2 s: level 2 adds only the time, and the rest when she stops; the same in all.
        Assert.InRange(Rise(at, 0, 1), 1.9f, 2.1f);
        // Off level 2 the walk adds more than the 2 s of time alone, and stopping adds almost
        // nothing.
        Assert.True(Rise(off, 0, 1) > 2.5f);
        Assert.InRange(Rise(off, 1, 2), 0f, 0.2f);
        Assert.InRange(Rise(at, 0, 2) - Rise(off, 0, 2), -0.15f, 0.15f);
    }

    [Fact]
    public void Level3BoostsTheGaugeAfterStandingBeforeACustomerWithAHint()
    {
        string at = new GameRun().Saved(3, 3).Call(typeof(PlayRulesTests), nameof(FrontBody));
        string off = new GameRun().Call(typeof(PlayRulesTests), nameof(FrontBody));

        // Standing 1 s: only the time; the next second is 10x after 1.5 s.
        Assert.InRange(Rise(Shows(at), 0, 1), 0.95f, 1.05f);
        // 0.5 s at the normal rate plus 0.5 s at 10x gives about 5.5.
        Assert.InRange(Rise(Shows(at), 1, 2), 5f, 6f);
        Assert.Contains("hint=True", at);
        // Off level 3 the second second is time only, and no hint shows.
        Assert.InRange(Rise(Shows(off), 1, 2), 0.95f, 1.05f);
        Assert.Contains("hint=False", off);
    }

    private static void FrontBody()
    {
        // Start, then a drag that leaves her before a customer, then shows 1 s apart.
        Run(Start, Drag(760, 2), "show", "wait 1", "show", "wait 1", "show");
        Console.WriteLine("hint=" + Named<SpriteRenderer>("Customer1Hint").enabled);
    }

    [Fact]
    public void Level4KeepsHerFromTheToiletWhileAnOrderIsOpenOrJustCancelled()
    {
        string at = new GameRun().Saved(4, 4, ignoreTimeLimit: true).Call(typeof(PlayRulesTests), nameof(ToiletBody));
        string off = new GameRun().Saved(1, 1, ignoreTimeLimit: true).Call(typeof(PlayRulesTests), nameof(ToiletBody));

        // At level 4 an open order and a fresh cancel both refuse the visit. An order placed
        // during the visit ends her busy state and shows a message, and after 10 s visits work
        // again.
        Assert.Matches("below60=False open=False free=True cut=True cancelled=False later=True said=(お客さん|注文が)", at);
        // At level 1 nothing refuses the visit and nothing is said. A gauge below 60 refuses it at
        // either level.
        Assert.Contains("below60=False open=True free=True cut=False cancelled=True later=True said=\n", off);
    }

    private static void ToiletBody()
    {
        Run(Start, Drag(1760, 5.2));
        CustomerOrder[] c = Enumerable.Range(1, 3).Select(i => Named<CustomerOrder>($"Customer{i}")).ToArray();
        foreach (CustomerOrder o in c)
        {
            // No customer orders on its own, and any order already open is completed, so only the
            // calls below open orders.
            Scene.Set(o, "orderChance", 0f);
            o.Complete();
        }
        var gauge = Object.FindFirstObjectByType<PeeGaugeModel>();
        int visits = 0;
        Named<PlayerToiletInteractor>("Player").ToiletStarted += () => visits++;
        // Sets the gauge, presses Interact and reports whether a toilet visit started.
        bool Visit(float value)
        {
            int before = visits;
            gauge.Set(value);
            Press("Interact");
            return visits > before;
        }

        bool below60 = Visit(59f);
        c[0].PlaceOrder();
        bool open = Visit(65f);
        Frames(3);
        c[0].Complete();
        bool free = Visit(65f);
        c[1].PlaceOrder();
        Frames(0.5);
        // Read half a second after an order is placed during the visit.
        bool cut = !Named<PlayerBusyModel>("Player").IsBusy;
        string said = Named<TMP_Text>("MessageText").text;
        Frames(3);
        c[1].Timeout();
        bool cancelled = Visit(65f);
        // After 10 s the cancel no longer blocks the visit.
        Frames(10);
        Console.WriteLine($"below60={below60} open={open} free={free} cut={cut} cancelled={cancelled} later={Visit(65f)} said={said}");
    }

    [Fact]
    public void Level5RaisesTheGaugeFasterNearTheEndOfTheRun()
    {
        // Shows come at 0, 2, 17.5 and 19.3 s after the start.
        string[] lines = Lines(Start, "show", "wait 2", "show", "wait 15.5", "show", "wait 1.8", "show");
        var at = Shows(new GameRun().Saved(5, 5).Play(lines));
        var off = Shows(new GameRun().Play(lines));

        // Same as level 1 early on, up to 2x in the last 10 %.
        Assert.InRange(Rise(at, 0, 1), 1.95f, 2.05f);
        // The last interval runs from 17.5 s to 19.3 s of the 20 s timer. Off the level it rises
        // 1.8, one per second, and at level 5 it rises more than 2.6.
        Assert.True(Rise(at, 2, 3) > 2.6f);
        Assert.InRange(Rise(off, 2, 3), 1.75f, 1.85f);
    }

    [Fact]
    public void Level6KeepsHerFullSpeedWithoutThresholdEventsOrHoldingBack()
    {
        // WaterWalk is played at level 6, and its first three shows are skipped.
        var walk = Shows(new GameRun().Saved(6, 6).Play(WaterWalk)).Skip(3).ToList();

        // No show along the walk finds her busy or holding back, with a speaker line, or with an
        // end.
        Assert.All(walk, x => Assert.Equal(("False", "False", "", "None"), (x["busy"], x["holding"], x["speaker"], x["end"])));
        int high = walk.FindIndex(x => F(x, "gauge") >= 90f);
        // Her x gain over the interval that crosses 90 % stays above 95 % of an earlier
        // interval's, so she is not slowed at the threshold.
        Assert.True(Rise(walk, high - 1, high, "x") > 0.95f * Rise(walk, 4, 5, "x"));
    }
}
