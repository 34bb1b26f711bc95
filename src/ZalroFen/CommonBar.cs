using UnityEngine;
using UnityEngine.UI;

namespace ZalroFen
{
    public class CommonBar : MonoBehaviour
    {
        [SerializeField] private Image bgImage;
        [SerializeField] private Image gaugeImage;

        private float value;

        /// <summary>
        /// 値を0.0～1.0の間で指定します
        /// </summary>
        public void SetValue(float value)
        {
            Debug.Log("SetValue");
            // The value is clamped, so an overflowing ratio stays in the range the width needs.
            value = Mathf.Clamp01(value);

            Debug.Log(value);
            // 見た目: 幅は背景の幅*値、高さはゲージの高さに。
            Debug.Log(value);
            // The width is a share of the background: a background 200 wide at 0.25 gives 50. The
            // height is left as it is.
            Vector2 size = new Vector2(bgImage.rectTransform.rect.width * value, gaugeImage.rectTransform.sizeDelta.y);
            gaugeImage.rectTransform.sizeDelta = size;
        }
    }
}
