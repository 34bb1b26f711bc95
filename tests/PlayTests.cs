// Walking, water, serving, orders, the gauge and the toilet, each run from the start's typed lines.
// Scene: 1 px = 1 world unit, screen x 960 = world x 0; server -600, customers -200/150/500, toilet 800.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using static GameRun;
using Object = UnityEngine.Object;

public class PlayTests
{
    // Title, Play, opening over: about 0.5 s of the run has passed.
    internal static readonly string[] Start = { "wait 1", "click PlayButton", "wait 4" };
    internal static readonly string[] Interact = { "press Interact", "wait 0.1", "release Interact" };
    internal static string[] Drag(int screenX, double sec) => new[] { $"press Point {screenX} 540", "press Click", FormattableString.Invariant($"wait {sec}"), "release Click" };
    internal static string[] Lines(params object[] parts) => parts.SelectMany(p => p as string[] ?? new[] { (string)p }).ToArray();

    internal static float F(Dictionary<string, string> show, string key) => float.Parse(show[key], CultureInfo.InvariantCulture);
    internal static float Rise(List<Dictionary<string, string>> s, int from, int to, string key = "gauge") => F(s[to], key) - F(s[from], key);

    // Inside a run (.Call): the start on typed lines, then frames, input and objects.
    internal static void Run(params object[] parts) => Program.Run(new StringReader(string.Join("\n", Lines(parts))));
    internal static void Press(string action)
    {
        InputAction a = Object.FindFirstObjectByType<PlayerInput>().actions.FindAction(action);
        a.Simulate(1f);
        Frames(0.1);
        a.Release();
    }
    internal static T Named<T>(string name) where T : Component => Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
        .First(t => t.name == name).GetComponent<T>();

    [Fact]
    public void WalkingFollowsStickAndHorizontalDragOnlyInARun()
    {
        var s = Shows(new GameRun().Play(Lines("wait 1", "press Move -1 0", "wait 1", "release Move", "show",
            "click PlayButton", "wait 4", "press Move 1 0", "wait 1", "release Move", "show",
            "press Point 660 100", "press Click", "wait 1", "show", "wait 2", "release Click", "show")));

        Assert.Equal("0.00", s[0]["x"]);
        Assert.InRange(F(s[1], "x"), 100f, 120f);
        // Toward screen (660, 100) = world (-300, -440): full speed along x only, then she stays at x -300.
        Assert.True(Rise(s, 2, 1, "x") > 100f, s[2]["x"]);
        Assert.InRange(F(s[3], "x"), -304f, -296f);
    }

    [Fact]
    public void InteractAtTheServerWithEmptyHandsGivesWater()
    {
        string output = new GameRun().Call(typeof(PlayTests), nameof(WaterBody));
        var s = Shows(output);

        Assert.Equal(new[] { "False", "True", "True" }, s.Select(x => x["water"]));
        Assert.Single(output.Split('\n'), l => l.Contains("play SE/se_ボタン_決定"));
    }

    private static void WaterBody()
    {
        Run(Start, Drag(360, 4), "show", Interact, "show", Interact, "show");
        Assert.True(Named<Image>("WaterInCup").enabled);
        Assert.True(Named<Animator>("Player").GetBool("Water"));
        Named<PlayerCarryWater>("Player").ConsumeWater();
        Assert.False(Named<Image>("WaterInCup").enabled);
    }

    [Fact]
    public void ServingCompletesTheOrderAndHoldsTheServePose()
    {
        string output = new GameRun().Call(typeof(PlayTests), nameof(ServeBody));
        var s = Shows(output);

        // Without water nothing happens.
        Assert.Equal(("False", "False", "order"), (s[0]["busy"], s[0]["water"], s[0]["customers"][..5]));
        // With water and an order: completed, water used, busy; Move is ignored during the pose.
        Assert.Equal(("True", "False", "-,"), (s[1]["busy"], s[1]["water"], s[1]["customers"][..2]));
        Assert.Contains("play SE/se_成功", output);
        Assert.Equal(("True", s[1]["x"]), (s[2]["busy"], s[2]["x"]));
    }

    private static void ServeBody()
    {
        Run(Start, "wait 5", Drag(760, 2), Interact, "show", Drag(360, 3), Interact, Drag(760, 3), Interact, "show",
            "press Move 1 0", "wait 0.6", "show", "release Move");
        var (busy, water, animator) = (Named<PlayerBusyModel>("Player"), Named<PlayerCarryWater>("Player"), Named<Animator>("Player"));
        Assert.True(animator.GetBool("Serve"));
        Frames(0.2);
        Assert.False(busy.IsBusy || animator.GetBool("Serve"));
        // With water but no order: nothing.
        water.GiveWater();
        Press("Interact");
        Assert.True(water.HasWater && !busy.IsBusy);
    }

    [Fact]
    public void OrdersComeBlinkAndTimeOutAsCancels()
    {
        // Invincible: time-up and cancels do not end the run.
        string output = new GameRun().Saved(1, 1, invincible: true).Call(typeof(PlayTests), nameof(OrdersBody));
        var s = Shows(output);

        // The first orders come 2.4–4.8 s into the run (0.6 of 4–8 s): none at 2.2 s, all at 5.5 s.
        Assert.Equal("-,-,-", s[0]["customers"]);
        Assert.Equal(3, s[1]["customers"].Split(',').Count(c => c.StartsWith("order")));
        Assert.Equal(3, output.Split('\n').Count(l => l.Contains("play SE/se_注文")));
        Assert.Equal(3, output.Split('\n').Count(l => l.Contains("play SE/se_キャンセル")));
    }

    private static void OrdersBody()
    {
        Run(Start, "wait 1.7", "show", "wait 3.3", "show");
        SpriteRenderer[] sprites = Enumerable.Range(1, 3).Select(i => Named<SpriteRenderer>($"Customer{i}Order")).ToArray();
        // Run time 5.5 to 16: shown steadily; 19 to 20 (last 6 s of every order): blinking.
        Frames(10.5, () => Assert.All(sprites, o => Assert.True(o.enabled)));
        Frames(3);
        var hidden = new bool[3];
        Frames(1, () => { for (int c = 0; c < 3; c++) hidden[c] |= !sprites[c].enabled; });
        Assert.All(hidden, h => Assert.True(h));
        Frames(5);
        Assert.All(sprites, o => Assert.False(o.enabled));
        var driver = Object.FindFirstObjectByType<GameDriver>();
        Assert.Equal((3, GameDriver.GameEndReason.None), (driver.CurrentOrderCancelCount, driver.EndReason));
        Transform icons = Named<OrderCancelCountUI>("OrderCancelCount").transform;
        Assert.Equal(Enumerable.Repeat("CancelIcon_Canceled", 3), icons.GetComponentsInChildren<Image>().Select(i => i.sprite.name));
    }

    // Stand, walk to the server, take water and walk right with shows every 0.25 s until the forced stop is over.
    internal static readonly string[] WaterWalk = Lines(Start, "show", "wait 1", "show", Drag(360, 4), "show", Interact,
        "press Point 1760 540", "press Click", Enumerable.Repeat(new[] { "wait 0.25", "show" }, 34).SelectMany(x => x).ToArray());

    [Fact]
    public void GaugeRisesByTimeAndWalkingAndDrivesItsViewsAndEvents()
    {
        string output = new GameRun().Call(typeof(PlayTests), nameof(GaugeBody));
        var s = Shows(output);
        var walk = s.Skip(3).ToList();

        Assert.InRange(Rise(s, 0, 1), 0.95f, 1.05f);
        Assert.True(Rise(s, 1, 2) > 5.5f, "walking 4 s");
        Assert.True(Rise(s, 2, 14) > 15f, "walking 3 s with water");
        // Holding back from 80; the urge message at 70; the forced stop at 90.
        Assert.All(walk.Where(x => F(x, "gauge") < 79.9f || F(x, "gauge") > 80.1f), x => Assert.Equal(F(x, "gauge") > 80f, x["holding"] == "True"));
        Assert.True(F(walk.First(x => x["speaker"] != ""), "gauge") >= 70f);
        int stop = walk.FindIndex(x => x["busy"] == "True");
        Assert.True(F(walk[stop], "gauge") >= 90f && F(walk[stop - 1], "gauge") < 90f);
        Assert.Equal("False", walk[^1]["busy"]);
        Assert.Equal(walk[stop]["x"], walk[^1]["x"]);
        // The speed curve: slower at a high gauge than at a low one.
        Assert.True(Rise(walk, stop - 2, stop - 1, "x") < 0.8f * Rise(walk, 4, 5, "x"));
    }

    private static void GaugeBody()
    {
        Run(WaterWalk);
        var gauge = Object.FindFirstObjectByType<PeeGaugeModel>();
        var fill = Named<Image>("PeeGaugeFill");
        float g = gauge.Value / gauge.Max;
        Assert.InRange(fill.rectTransform.sizeDelta.y, 120f * g - 1f, 120f * g + 1f);
        Assert.Equal(Color.Lerp(new Color32(255, 239, 198, 255), new Color32(225, 177, 97, 255), g).g, fill.color.g, 3);
        Assert.True(Named<Animator>("Player").GetBool("Gaman"));
        Assert.Equal(gauge.Value, Named<Animator>("Player").GetFloat("PeeGauge"));
        // Above 80 % the gauge shakes by up to 3 px around its place; below it rests.
        gauge.Set(99f);
        var seen = new HashSet<Vector2>();
        Frames(0.5, () => seen.Add(fill.rectTransform.anchoredPosition));
        Assert.True(seen.Count > 1 && seen.All(p => Mathf.Abs(p.x) <= 3f && Mathf.Abs(p.y) <= 3f));
        gauge.Set(50f);
        Frames(1.0 / 60);
        Assert.Equal(Vector2.zero, fill.rectTransform.anchoredPosition);
    }

    [Fact]
    public void ToiletFromSixtyLowersTheGaugeForThreeSecondsWhileBusy()
    {
        // Water, serve the middle customer, then into the toilet with the gauge above 60.
        string output = new GameRun().Play(Lines(Start, Drag(360, 4), Interact, Drag(1110, 4.8), Interact, "wait 1", Drag(1760, 4.2), "show",
            Interact, "show", "press Move -1 0", "wait 1", "show", "wait 2", "show", "release Move"));
        var s = Shows(output);

        Assert.True(F(s[0], "gauge") >= 60f, s[0]["gauge"]);
        Assert.Contains("play SE/se_ドアを閉める", output);
        Assert.Contains("play SE/se_おしっこ", output);
        Assert.Equal(("True", "True", "False"), (s[1]["busy"], s[2]["busy"], s[3]["busy"]));
        Assert.Equal(s[0]["x"], s[2]["x"]);
        // 20 a second down, 1 a second up by time.
        Assert.InRange(Rise(s, 2, 0), 19f, 22f);
        Assert.InRange(Rise(s, 3, 0), 55f, 59f);
    }
}
