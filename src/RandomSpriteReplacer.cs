/*
 * Sets a random sprite from a list on either a UI Image or a SpriteRenderer. This happens on each
 * new game through ResetForNewGame, or on demand through ApplyRandom. It remembers the last sprite
 * so that it can avoid repeating it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public sealed class RandomSpriteReplacer : MonoBehaviour, IResettable
{
    [Header("Target (どちらか一方を設定)")]
    [SerializeField] private Image targetImage;
    [SerializeField] private SpriteRenderer targetRenderer;

    [Header("スプライト")]
    [SerializeField] private List<Sprite> sprites = new List<Sprite>();

    [Header("オプション")]
    [Tooltip("true: 直前と同じSpriteを避ける（2枚以上ある場合のみ）")]
    [SerializeField] private bool avoidSameAsLast = true;

    private Sprite last;

    /// <summary>
    /// Unity editor callback that fills in empty targets from the same GameObject.
    /// </summary>
    private void Reset()
    {
        if (targetImage == null)
            targetImage = GetComponent<Image>();

        if (targetRenderer == null)
            targetRenderer = GetComponent<SpriteRenderer>();
    }

    public void ResetForNewGame()
    {
        ApplyRandom();
    }


    public void ApplyRandom()
    {
        if (!TryGetSetter(out var setter))
        {
            Debug.LogWarning("RandomSpriteReplacer: target が設定されていません", this);
            return;
        }

        var next = PickRandomSprite();


        // A null pick, from an empty list or a null entry, leaves the sprite and last unchanged.
        if (next == null)
            return;

        setter(next);
        last = next;
    }

    private bool TryGetSetter(out System.Action<Sprite> setter)
    {
        setter = null;

        // If both targets are set, the Image wins.
        if (targetImage != null)
        {
            setter = s => targetImage.sprite = s;
            return true;
        }

        if (targetRenderer != null)
        {
            setter = s => targetRenderer.sprite = s;
            return true;
        }

        return false;
    }

    private Sprite PickRandomSprite()
    {
        if (sprites == null || sprites.Count == 0)
            return null;

        // With 2 sprites and a last sprite, the loop below is used. With 1 sprite, or before the
        // first pick, the draw is plain random.
        if (!avoidSameAsLast || sprites.Count < 2 || last == null)
        {
            return sprites[Random.Range(0, sprites.Count)];
        }

        // 最大16回リトライして「lastと別のもの」を引く
        for (int i = 0; i < 16; i++)
        {
            var cand = sprites[Random.Range(0, sprites.Count)];
            // Null entries are skipped along with repeats.
            if (cand != null && cand != last)
                return cand;
        }

        // どうしても引けなければ　lastでOK
        return last;
    }


}
