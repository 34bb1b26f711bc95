/*
 * Shows progress as a bar plus optional "now/max" and percent texts. The int overload only
 * forwards to the float one.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalroFen
{
    public class CommonProgress : MonoBehaviour
    {
        [SerializeField] private CommonBar bar;
        [SerializeField] private TextMeshProUGUI numberTextUGUI;
        [SerializeField] private TextMeshProUGUI percentTextUGUI;

        /// <summary>
        /// 数値のプログレスバーを設定します
        /// </summary>
        public void SetValue(int now, int max)
        {
            SetValue((float)now, (float)max);
        }

        public void SetValue(float now, float max)
        {
            Debug.Log($"SetValue: {now},{max}");

            // With a max of 0 (an empty list) the ratio is 0 rather than a division by zero.
            float ratio = max > 0f ? now / max : 0f;
            // The bar clamps the ratio to 0..1, but the texts use the raw values.
            bar.SetValue(ratio);

            if (numberTextUGUI != null)
            {
                // Both the numbers and the percent are floored, so 2 of 3 shows "2/3" and 66%, not
                // 67%.
                numberTextUGUI.text = $"{(int)Mathf.Floor(now)}/{(int)Mathf.Floor(max)}";
            }

            if (percentTextUGUI != null)
            {
                percentTextUGUI.text = $"{(int)Mathf.Floor(ratio * 100)}%";
            }
        }
    }
}
