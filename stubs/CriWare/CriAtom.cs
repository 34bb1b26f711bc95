// Stand-in for CRI ADX2 (CriWare), a sound device: cue sheets, category volumes, game variables and sources; every play and stop is written to the console.
using System.Collections.Generic;
using UnityEngine;

namespace CriWare
{
    public class CriWareInitializer : MonoBehaviour
    {
        static bool initialized;

        public static bool IsInitialized() => initialized;

        void Awake()
        {
            if (initialized) return;
            initialized = true;
            Debug.Log("[CRI] library initialized");
        }
    }

    public sealed class CriAtomCueSheet { }

    public class CriAtom : MonoBehaviour
    {
        static readonly Dictionary<string, CriAtomCueSheet> sheets = new Dictionary<string, CriAtomCueSheet>();
        static readonly Dictionary<string, float> categoryVolumes = new Dictionary<string, float>();

        // Host: registers a cue sheet, as an entry of the CriAtom component's cue sheet list does.
        public static void AddCueSheet(string name, string acbFile, string awbFile)
        {
            sheets[name] = new CriAtomCueSheet();
            Debug.Log($"[CRI] cue sheet {name} loaded ({acbFile}, {awbFile})");
        }

        public static CriAtomCueSheet GetCueSheet(string name) => name != null && sheets.TryGetValue(name, out var s) ? s : null;

        public static void SetCategoryVolume(string name, float volume)
        {
            categoryVolumes[name] = volume;
            Debug.Log($"[CRI] category {name} volume {volume:0.00}");
        }

        // The volume of a category (1 until set), shown in the play and stop lines.
        internal static float GetCategoryVolume(string name) => categoryVolumes.TryGetValue(name, out var v) ? v : 1f;
    }

    public class CriAtomEx
    {
        public struct GameVariableInfo
        {
            public string name;
            public uint id;
        }

        static readonly List<GameVariableInfo> variables = new List<GameVariableInfo>();

        // Host: declares a game variable, as the authored project (ACF) would.
        public static void RegisterGameVariable(string name) =>
            variables.Add(new GameVariableInfo { name = name, id = (uint)variables.Count });

        public static int GetNumGameVariables() => variables.Count;

        public static bool GetGameVariableInfo(ushort index, out GameVariableInfo info)
        {
            info = index < variables.Count ? variables[index] : default;
            return index < variables.Count;
        }

        public static void SetGameVariable(uint id, float value)
        {
            int i = variables.FindIndex(v => v.id == id);
            if (i < 0) return;
            Debug.Log($"[CRI] game variable {variables[i].name} = {value:0.00}");
        }
    }

    public sealed class CriAtomExPlayer
    {
        internal bool fader;
        internal int fadeInMs, fadeOutMs;

        public void AttachFader() => fader = true;
        public void SetFadeInTime(int ms) => fadeInMs = ms;
        public void SetFadeOutTime(int ms) => fadeOutMs = ms;
    }

    // A sound source: cues of the BGM and Env sheets loop until stopped; other cues end after 1 s of unscaled time.
    public class CriAtomSource : MonoBehaviour
    {
        public enum Status { Stop, Playing, PlayEnd, Error }

        const float OneShotSeconds = 1f;

        public string cueSheet = "";
        public string cueName = "";
        public bool playOnStart;
        public CriAtomExPlayer player { get; } = new CriAtomExPlayer();
        public Status status { get; private set; } = Status.Stop;

        float elapsed;

        void Start()
        {
            if (playOnStart) Play();
        }

        public void Play()
        {
            if (CriAtom.GetCueSheet(cueSheet) == null || string.IsNullOrEmpty(cueName))
            {
                status = Status.Error;
                Debug.LogWarning($"[CRI] cannot play cue '{cueName}' of sheet '{cueSheet}'");
                return;
            }
            status = Status.Playing;
            elapsed = 0f;
            string fade = player.fader && player.fadeInMs > 0 ? $", fade in {player.fadeInMs} ms" : "";
            Debug.Log($"[CRI] play {cueSheet}/{cueName} (volume {CriAtom.GetCategoryVolume(cueSheet):0.00}{fade})");
        }

        // Stopping a source that plays nothing is silent.
        public void Stop()
        {
            if (status != Status.Playing) { status = Status.Stop; return; }
            status = Status.Stop;
            string fade = player.fader && player.fadeOutMs > 0 ? $", fade out {player.fadeOutMs} ms" : "";
            Debug.Log($"[CRI] stop {cueSheet}/{cueName} (volume {CriAtom.GetCategoryVolume(cueSheet):0.00}{fade})");
        }

        void Update()
        {
            if (status != Status.Playing || cueSheet == "BGM" || cueSheet == "Env") return;
            elapsed += Time.unscaledDeltaTime;
            if (elapsed >= OneShotSeconds) status = Status.PlayEnd;
        }
    }
}
