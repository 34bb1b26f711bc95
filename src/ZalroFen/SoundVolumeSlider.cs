/*
 * Binds one slider to all four sound volume settings. Init shows the saved BGM volume. Each change
 * clamps the value to 0–1, writes it to BGM, SE, Env and Voice, saves it, and reapplies the
 * volumes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ZalroFen
{
    public class SoundVolumeSlider : MonoBehaviour, IInitializable
    {
        [SerializeField] private Slider m_soundVolumeSlider;

        public void Init()
        {
            // ゲームデータからボリューム取得
            float volume = ZalroFen.DataManager.SystemData.m_bgmVolume;
            m_soundVolumeSlider.value = volume;

            // UpdateVolume pushes only the BGM and SE categories to CRI.
            ZalroFen.SoundManager.UpdateVolume();
        }

        /// <summary> 値が変わったら </summary>
        public void OnChangedSoundVolume()
        {
            Debug.Log("OnChangedSoundVolume");

            // ボリューム設定
            float volume = Mathf.Clamp01(m_soundVolumeSlider.value);
            Debug.Log(volume);

            // Bgm
            ZalroFen.DataManager.SystemData.m_bgmVolume = volume;

            // SE
            ZalroFen.DataManager.SystemData.m_seVolume = volume;

            // Env
            ZalroFen.DataManager.SystemData.m_envVolume = volume;

            // Voice
            ZalroFen.DataManager.SystemData.m_voiceVolume = volume;

            // ゲームデータに保存
            ZalroFen.DataManager.SaveSystemData();

            ZalroFen.SoundManager.UpdateVolume();
        }
    }
}
