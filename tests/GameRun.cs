// Runs the game as a new process would: a fresh load of the stand-ins, the game and the start (so every
// static starts anew), with its own save folder, and returns what it printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class GameRun
{
    private static readonly string[] Isolated = { "Stubs", "Game", "Example", "R3", "Tests" };
    private readonly Context context = new Context();

    public string SaveDir { get; } = Path.Combine(Path.GetTempPath(), "cafe-tests", Guid.NewGuid().ToString("N"));

    /// <summary>The `show` lines of an output, each as its key=value fields.</summary>
    public static List<Dictionary<string, string>> Shows(string output) => output.Split('\n')
        .Where(l => l.StartsWith("view="))
        .Select(l => l.TrimEnd('\r').Split(" | ").Select(f => f.Split('=', 2)).ToDictionary(f => f[0], f => f[1]))
        .ToList();

    /// <summary>Inside a run (.Call): that many seconds of frames at the start's step, with an optional check after each.</summary>
    public static void Frames(double seconds, Action each = null)
    {
        for (int i = 0; i < Math.Round(seconds * 60); i++)
        {
            UnityEngine.EngineLoop.Frame(Program.FrameTime);
            each?.Invoke();
        }
    }

    /// <summary>Starts the program on the typed lines and returns its output.</summary>
    public string Play(params string[] lines) => Capture(() =>
        context.Type("Example", "Program").GetMethod("Run").Invoke(null, new object[] { new StringReader(string.Join("\n", lines)) }));

    /// <summary>Calls a static method of the tests inside this run, so it sees the run's own statics.</summary>
    public string Call(Type type, string method, params object[] args) => Capture(() =>
        context.Type("Tests", type.FullName).GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, args));

    private string Capture(Action action)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            context.Type("Stubs", "UnityEngine.Application").GetProperty("persistentDataPath").SetValue(null, SaveDir);
            action();
        }
        catch (TargetInvocationException e)
        {
            throw new Exception(e.InnerException.Message + "\n--- output:\n" + output, e.InnerException);
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    /// <summary>Writes save data as an earlier session would have left it (Easy Save's file, JSON).</summary>
    public GameRun Saved(int level, int maxLevel, bool invincible = false, bool ignoreTimeLimit = false)
    {
        Directory.CreateDirectory(SaveDir);
        File.WriteAllText(Path.Combine(SaveDir, "SaveFile.es3"),
            $"{{\"PlayData\":{{\"level\":{level}}},\"SystemData\":{{\"maxLevel\":{maxLevel},\"m_invincibleMode\":{(invincible ? "true" : "false")},\"m_ignoreTimeLimitGameOver\":{(ignoreTimeLimit ? "true" : "false")}}}}}");
        return this;
    }

    /// <summary>The same save folder in a new run, as when the program starts again.</summary>
    public GameRun Restart() => new GameRun(SaveDir);

    public GameRun() { }
    private GameRun(string saveDir) { SaveDir = saveDir; }

    private sealed class Context : AssemblyLoadContext
    {
        public Context() : base(isCollectible: true) { }

        public Type Type(string assembly, string name) => LoadFromAssemblyName(new AssemblyName(assembly)).GetType(name, true);

        protected override Assembly Load(AssemblyName name)
        {
            if (Array.IndexOf(Isolated, name.Name) < 0) return null;
            return LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"));
        }
    }
}
