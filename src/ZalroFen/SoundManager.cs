/*
 * Owns the game's CRI ADX playback: one BGM source with a fader, plus fixed pools of sources for
 * sound effects, voices and ambient sounds. All of these sources live in static fields. Awake
 * waits until the CRI library and the BGM and SE cue sheets exist. The first instance then builds
 * the sources, publishes Instance and sets IsInitialized, while later instances destroy their own
 * component. Callers use the static Play and Stop methods with an enum whose numeric value indexes
 * the matching cue-name list. Start caches the CRI game variables so ChangeGameVariable can set
 * them by name.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using CriWare;

namespace ZalroFen
{
    public class SoundManager : MonoBehaviour
    {
        /// <summary>
        /// Position i holds the cue for BGM value i; entry 0 is the empty name used by None.
        /// </summary>
        private readonly List<string> m_bgmCueNames = new()
    {
        "",
        "bgm_ステージ",
        "bgm_催眠",
    };
        /// <summary>
        /// Indexed by SE. The 22 entries line up with the 22 enum members, so Button_Select (value
        /// 16) resolves to the 17th entry. Adding a member means adding a cue at the same position.
        /// </summary>
        private readonly List<string> m_seCueNames = new()
    {
        "",
        "se_決定",
        "se_キャンセル",
        "se_実績",
        "se_決定",
        "se_キャンセル",
        "se_成功",
        "se_注文",
        "se_我慢",
        "se_ダウン",
        "se_ドアを閉める",
        "se_ドアを閉める_激しい",
        "se_水音",
        "se_おちびり",
        "se_おしっこ",
        "env_カフェ",
        "se_ボタン_選択",
        "se_ボタン_決定",
        "voice_プレイヤー",
        "se_時計の音",
        "se_水音_ちょろちょろ",
        "se_水が出る",
    };
        private readonly List<string> m_voiceCueNames = new()
    {
        "",
    };
        private readonly List<string> m_envCueNames = new()
    {
        "",
    };

        /// <summary>
        /// Pool sizes, read once in Init. At most this many sources of each kind can play at the
        /// same time.
        /// </summary>
        [SerializeField] private int m_seMax = 16;
        [SerializeField] private int m_voiceMax = 4;
        [SerializeField] private int m_envMax = 4;

        public enum BGM
        {
            None,
            Stage,
            Hypnosis
        }

        public enum SE
        {
            None,
            AchievementList_Open,
            AchievementList_Close,
            Achievement_Unlock,
            Submit,
            Cancel,
            Success,
            Order,
            Patience,
            Down,
            Door_Close,
            Door_Close_Strong,
            Water,
            Otibiri,
            Osikko,
            Cafe,
            Button_Select,
            Button_Submit,
            Voice_Player,
            Clock,
            WaterTrickle,
            WaterPour,
        }

        public enum Voice
        {
            None,
        }

        public enum Env
        {
            None
        }

        public static SoundManager Instance { get; private set; }

        private static bool m_isInitialized = false;
        public static bool IsInitialized => m_isInitialized;

        /// <summary>
        /// Static, so every static call uses the sources built by the first instance, whichever
        /// object makes the call.
        /// </summary>
        private static CriAtomSource m_bgm;
        private static List<CriAtomSource> m_ses = new();
        private static List<CriAtomSource> m_voices = new();
        private static List<CriAtomSource> m_envs = new();
        private static CriAtomSource Bgm => m_bgm;
        private static List<CriAtomSource> Ses => m_ses;
        private static List<CriAtomSource> Voices => m_voices;
        private static List<CriAtomSource> Envs => m_envs;

        /// <summary>
        /// Filled by Start. Until then ChangeGameVariable finds no names and does nothing.
        /// </summary>
        List<CriAtomEx.GameVariableInfo> m_gameVariableInfoList = new();

        /// <summary>
        /// Completes only after the CRI library is up and a SoundManager has built its sources and
        /// published Instance.
        /// </summary>
        public static async UniTask WaitForInitializeAsync()
        {
            await UniTask.WaitWhile(() => !CriWareInitializer.IsInitialized());
            await UniTask.WaitUntil(() => Instance != null && IsInitialized);
        }

        /// <summary>
        /// Because Awake is async void, it returns at the first await, and other components can run
        /// before Instance exists. Callers must check IsInitialized or await
        /// WaitForInitializeAsync.
        /// </summary>
        private async void Awake()
        {
            // CriAtom初期化完了待ち
            await UniTask.WaitWhile(() => !CriWareInitializer.IsInitialized());
            // Only the BGM and SE cue sheets are awaited. Voice and Env sources are created
            // whether or not their sheets are loaded.
            await UniTask.WaitUntil(() => CriAtom.GetCueSheet("BGM") != null && CriAtom.GetCueSheet("SE") != null);
            if (Instance == null)
            {
                Init();
                // Instance is published only after Init, so any code that sees Instance also sees
                // the built sources.
                Instance = this;
                DontDestroyOnLoad(this);
                m_isInitialized = true;
            }
            else
            {
                // Destroys only this component, not the GameObject it sits on.
                Destroy(this);
            }
            // Runs on both branches and applies the saved volumes once CRI is ready.
            UpdateVolume();
        }

        private async void Start()
        {
            // The game variables exist only once the library is up, as Awake waits for.
            await WaitForInitializeAsync();
            {
                int numGameVariables = CriAtomEx.GetNumGameVariables();
                for (int i = 0; i < numGameVariables; i++)
                {
                    CriAtomEx.GetGameVariableInfo((ushort)i, out CriAtomEx.GameVariableInfo info);
                    m_gameVariableInfoList.Add(info);
                }
            }
        }

        private void Init()
        {
            // BGM
            m_bgm = gameObject.AddComponent<CriAtomSource>();
            m_bgm.cueSheet = "BGM";
            m_bgm.playOnStart = false;
            Bgm.player.AttachFader();
            // Fade times are in milliseconds, so BGM fades in and out over two seconds.
            Bgm.player.SetFadeInTime(2000);
            Bgm.player.SetFadeOutTime(2000);

            // SE
            m_ses = new();
            // The pool list was just replaced, so it holds exactly m_seMax sources, each tied to
            // the SE cue sheet.
            for (int i = 0; i < m_seMax; i++)
            {
                CriAtomSource se = gameObject.AddComponent<CriAtomSource>();
                se.cueSheet = "SE";
                m_ses.Add(se);
            }

            // ボイス
            m_voices = new();
            for (int i = 0; i < m_voiceMax; i++)
            {
                CriAtomSource voice = gameObject.AddComponent<CriAtomSource>();
                voice.cueSheet = "Voice";
                m_voices.Add(voice);
            }

            // 環境音
            m_envs = new();
            for (int i = 0; i < m_envMax; i++)
            {
                CriAtomSource env = gameObject.AddComponent<CriAtomSource>();
                env.cueSheet = "Env";
                m_envs.Add(env);
            }
        }

        public static void UpdateVolume()
        {
            CriAtom.SetCategoryVolume("BGM", DataManager.SystemData.m_bgmVolume);
            CriAtom.SetCategoryVolume("SE", DataManager.SystemData.m_seVolume);
        }

        public static void PlayBgm(BGM bgm)
        {
            // If the requested cue is already playing, the call returns so the track does not
            // restart. A different cue replaces the current one on the same source.
            if (Bgm.cueName == Instance.m_bgmCueNames[(int)bgm] && Bgm.status == CriAtomSource.Status.Playing)
            {
                return;
            }

            Bgm.cueName = Instance.m_bgmCueNames[(int)bgm];
            Bgm.Play();
        }

        public static void StopBgm()
        {
            Bgm.Stop();
        }

        public static void PlaySE(SE se)
        {
            string cueName = Instance.m_seCueNames[(int)se];
            // Takes the first source that is not playing. When all 16 default slots are busy, the
            // new sound is dropped rather than queued or taking over a slot.
            var playSE = Ses.Find(x => x.status != CriAtomSource.Status.Playing);
            if (playSE == null)
            {
                return;
            }
            playSE.cueName = cueName;
            playSE.Play();
        }

        public static void StopSE(SE se)
        {
            string cueName = Instance.m_seCueNames[(int)se];
            // Stops only the first source playing this cue; other copies of the same sound keep
            // playing.
            var playSE = Ses.Find(x => x.status == CriAtomSource.Status.Playing && x.cueName == cueName);
            if (playSE == null)
            {
                return;
            }
            playSE.Stop();
        }

        public static void PlayVoice(Voice voice)
        {
            string cueName = Instance.m_voiceCueNames[(int)voice];
            var playVoice = Voices.Find(x => x.status != CriAtomSource.Status.Playing);
            if (playVoice == null)
            {
                return;
            }
            playVoice.cueName = cueName;
            playVoice.Play();
        }

        public static void StopVoice(Voice voice)
        {
            string cueName = Instance.m_voiceCueNames[(int)voice];
            var playVoice = Voices.Find(x => x.status == CriAtomSource.Status.Playing && x.cueName == cueName);
            if (playVoice == null)
            {
                return;
            }
            playVoice.Stop();
        }

        public static void StopVoiceAll()
        {
            var list = Voices.FindAll(x => x.status == CriAtomSource.Status.Playing);
            if (list == null)
            {
                return;
            }
            foreach (var v in list)
            {
                v.Stop();
            }
        }

        public static void PlayEnv(Env env)
        {
            Debug.Log((int)env);
            string cueName = Instance.m_envCueNames[(int)env];
            Debug.LogFormat("Play {0}", cueName);
            // Unlike SE, an ambient cue that is already playing is not started again, so repeated
            // calls keep a single copy.
            if (Envs.Exists(x => x.status == CriAtomSource.Status.Playing && x.cueName == cueName))
            {
                return;
            }
            var playEnv = Envs.Find(x => x.status != CriAtomSource.Status.Playing);
            if (playEnv == null)
            {
                return;
            }
            playEnv.cueName = cueName;
            playEnv.Play();
        }

        public static void StopEnv(Env env)
        {
            string cueName = Instance.m_envCueNames[(int)env];
            Debug.LogFormat("Stop {0}", cueName);
            var playEnv = Envs.Find(x => x.status == CriAtomSource.Status.Playing && x.cueName == cueName);
            if (playEnv == null)
            {
                return;
            }
            playEnv.Stop();
        }

        public static void StopEnvAll()
        {
            foreach (var env in Envs)
            {
                if (env.status == CriAtomSource.Status.Playing)
                {
                    env.Stop();
                }
            }
        }

        public static void ChangeGameVariable(string gameVariableName, float value)
        {
            // Names not in the cached list are ignored, and before Start has finished every name
            // is ignored.
            if (Instance.m_gameVariableInfoList.Any(gv => gv.name == gameVariableName))
            {
                CriAtomEx.SetGameVariable(Instance.m_gameVariableInfoList.FirstOrDefault(gv => gv.name == gameVariableName).id, value);
            }
        }
    }
}
