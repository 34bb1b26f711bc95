// The start: builds the scene, loads it as Unity would, then turns typed lines into input and runs the player
// loop at a fixed 1/60 s a frame until the input ends or the game quits.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using GoogleSheets;
using I2.Loc;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using ZalroFen;

public static class Program
{
    public const float FrameTime = 1f / 60f;

    public static void Main(string[] args)
    {
        // --save DIR points the save data at another folder.
        int save = Array.IndexOf(args, "--save");
        if (save >= 0 && save + 1 < args.Length) Application.persistentDataPath = args[save + 1];
        Run(Console.In);
    }

    public static void Run(TextReader input)
    {
        new Mouse();
        Scene scene = Scene.Build();
        EngineLoop.LoadScene(scene.Roots.ToArray());
        string line;
        while (!EngineLoop.QuitRequested && (line = input.ReadLine()) != null)
        {
            int hash = line.IndexOf('#');
            string[] words = (hash >= 0 ? line.Substring(0, hash) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            try
            {
                Execute(scene, words);
                // A quit asked for between frames (a click) takes effect after the frame that follows.
                if (EngineLoop.QuitRequested && words[0] != "wait") EngineLoop.Frame(FrameTime);
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                Console.WriteLine($"? {line.Trim()}: {e.Message}");
            }
        }
    }

    private static void Execute(Scene scene, string[] w)
    {
        switch (w[0])
        {
            case "wait":
                int frames = (int)Math.Round(Number(w[1]) / FrameTime);
                for (int i = 0; i < frames && !EngineLoop.QuitRequested; i++) EngineLoop.Frame(FrameTime);
                break;
            case "click":
                UIEvents.Click(Find(scene, w[1]));
                break;
            case "hover":
                UIEvents.Hover(Find(scene, w[1]));
                break;
            case "press":
                InputAction action = Action(scene, w[1]);
                if (w.Length >= 4) action.Simulate(new Vector2(Number(w[2]), Number(w[3])), w[1] == "Point" ? Mouse.current.position : null);
                else action.Simulate(1f);
                break;
            case "release":
                Action(scene, w[1]).Release();
                break;
            case "key":
            case "keyup":
                Input.SetKey((KeyCode)Enum.Parse(typeof(KeyCode), w[1]), w[0] == "key");
                break;
            case "slider":
                Find(scene, w[1]).GetComponent<Slider>().value = Number(w[2]);
                break;
            case "show":
                Console.WriteLine(Status(scene));
                break;
            case "loadsheet":
                LoadSheet(scene);
                break;
            default:
                Console.WriteLine($"? unknown command {w[0]}");
                break;
        }
    }

    private static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static GameObject Find(Scene scene, string name)
    {
        if (scene.Named.TryGetValue(name, out GameObject go) && go != null) return go;
        Transform t = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault(x => x.name == name);
        if (t == null) throw new ArgumentException("no object named " + name);
        return t.gameObject;
    }

    private static InputAction Action(Scene scene, string name)
        => scene.Actions.FindAction(name, false) ?? throw new ArgumentException("no action named " + name);

    private static string Status(Scene scene)
    {
        string customers = string.Join(",", scene.Customers.Select(c => c.HasOrder ? $"order {c.RemainingTimeout:F1}s" : "-"));
        return string.Join(" | ",
            $"view={scene.FlowUI.Current}",
            $"end={scene.Driver.EndReason}",
            $"level={DataManager.PlayData.level}/{DataManager.SystemData.maxLevel}",
            $"levelText={scene.LevelText.text}",
            $"language={LocalizationManager.CurrentLanguage}",
            $"invincible={scene.InvincibleText.text}",
            $"ignoreTimeLimit={scene.IgnoreTimeLimitText.text}",
            $"time={scene.Timer.Remaining.CurrentValue:F1}",
            $"gauge={scene.Gauge.Value:F1}",
            $"holding={scene.Gaman.IsGaman}",
            $"busy={scene.Busy.IsBusy}",
            $"water={scene.Water.HasWater}",
            $"x={scene.Player.transform.position.x:F2}",
            $"customers={customers}",
            $"cancels={scene.Driver.CurrentOrderCancelCount}/{scene.Driver.MaxOrderCancelCount}",
            $"speaker={scene.SpeakerText.text}");
    }

    // エディタのボタンの代わり: Sheets API の代役をループバックで立て、ローダーを向けて読み込む
    private static void LoadSheet(Scene scene)
    {
        using var server = new SheetsStandInServer(Path.Combine(AppContext.BaseDirectory, "Resources"));
        PlayerPrefs.SetString("AchievementMasters_SheetId", "AchievementMasters");
        PlayerPrefs.SetString("AchievementMasters_Api", "local-key");
        Scene.Set(scene.SheetLoader, "apiBaseAddress", server.BaseAddress);
        AchievementMasters masters = MasterManager.Instance.AchievementMasters;
        // The loader answers on a later frame with a log line of its own, on success or failure.
        bool answered = false;
        Application.LogCallback onLog = (message, _, _) => answered |= message.Contains(scene.SheetLoader.name);
        Application.logMessageReceived += onLog;
        scene.SheetLoader.LoadFromSheet();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!answered && clock.Elapsed.TotalSeconds < 10)
        {
            EngineLoop.Frame(FrameTime);
            // Each waiting frame takes its frame time of real time, so the game's clock does not outrun the request.
            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(FrameTime));
        }
        Application.logMessageReceived -= onLog;
        foreach (AchievementMaster m in masters.datas.OrderBy(m => m.order))
        {
            Console.WriteLine($"master {m.id} {m.achieveName} \"{m.displayName}\" order={m.order} hidden={m.nameHide}/{m.iconHide}/{m.explainHide}");
        }
    }
}
