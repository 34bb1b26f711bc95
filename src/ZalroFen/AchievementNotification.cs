/*
 * Holds references to one achievement notification's icon image and its two TextMeshPro texts as
 * public fields that other code fills; the class has no behaviour of its own.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ZalroFen
{
    /// <summary>
    /// 実績解除の通知。AchievementNotificationManager が生成し、RectTransform と CanvasGroup を動かす。
    /// </summary>
    public class AchievementNotification : MonoBehaviour
    {
        public Image icon;
        public TMPro.TextMeshProUGUI nameTextUGUI;
        public TMPro.TextMeshProUGUI explainTextUGUI;
    }
}
