/*
 * Runs a screen fade for a Timeline clip in play mode. On the first frame with weight, it records
 * which fade type the track is bound to and plays a fade-out, either instantly or animated. When
 * the clip pauses, it plays a fade-in, which is instant while skipping. If no fade-in played and
 * clearOnEnd is set, it clears the screen instead. The binding only selects the type: the calls go
 * to that type's static Instance, not to the bound object.
 */
using UnityEngine;
using UnityEngine.Playables;

public sealed class ScreenFadePlayableBehaviour : PlayableBehaviour
{
    private enum BoundFadeTarget
    {
        None,
        ScreenFade,
        InGameScreenFade,
    }

    public bool ignoreFadeOut = false;
    public bool ignoreFadeIn = false;

    public bool instantFadeOut = false;
    public bool instantFadeIn = false;

    public bool clearOnEnd = false;
    
    /// <summary>
    /// Makes the start fade happen once per play. OnBehaviourPause resets it.
    /// </summary>
    private bool fired;
    private BoundFadeTarget boundTarget;

    public override void ProcessFrame(Playable playable, FrameData info, object playerData)
    {
        if (!Application.isPlaying)
        {
            return;
        }

        // Frames where the clip has no weight do not start the fade.
        if (info.effectiveWeight <= 0f)
        {
            return;
        }

        if (fired)
        {
            return;
        }

        // The flag is set before resolving the binding, so an unbound clip is not retried every
        // frame.
        fired = true;

        boundTarget = ResolveBoundTarget(playerData);
        if (boundTarget == BoundFadeTarget.None)
        {
            return;
        }

        if (ShouldPlayOutOnStart())
        {
            PlayFadeOut(boundTarget, instantFadeOut);
        }
    }

    public override void OnBehaviourPause(Playable playable, FrameData info)
    {
        // Both values are captured and then reset, so the next play begins fresh.
        bool firedOnStart = fired;
        fired = false;

        BoundFadeTarget targetBound = boundTarget;
        boundTarget = BoundFadeTarget.None;
        
        bool inFadePlayed = false;
        if (firedOnStart && ShouldPlayInOnPause() && targetBound != BoundFadeTarget.None)
        {
            inFadePlayed = true;
            // Skipping forces an instant fade-in so that no animation lingers.
            bool instant = instantFadeIn || PlayableDirectorManager.IsSkipping;
            PlayFadeIn(targetBound, instant);
        }

        // Example: with ignoreFadeIn true and clearOnEnd true, no fade-in plays, so Clear runs. If
        // the start never fired, nothing happens.
        if (!firedOnStart || !clearOnEnd || !Application.isPlaying || inFadePlayed)
        {
            return;
        }

        if (targetBound == BoundFadeTarget.None)
        {
            return;
        }

        Clear(targetBound);
    }

    private static BoundFadeTarget ResolveBoundTarget(object playerData)
    {
        // InGameScreenFade is checked first.
        if (playerData is InGameScreenFade)
        {
            return BoundFadeTarget.InGameScreenFade;
        }

        if (playerData is ScreenFade)
        {
            return BoundFadeTarget.ScreenFade;
        }

        return BoundFadeTarget.None;
    }

    private bool ShouldPlayOutOnStart()
    {
        if (ignoreFadeOut)
        {
            return false;
        }

        return true;
    }

    private bool ShouldPlayInOnPause()
    {
        if (!Application.isPlaying)
        {
            return false;
        }

        if (ignoreFadeIn)
        {
            return false;
        }

        return true;
    }

    private static void PlayFadeOut(BoundFadeTarget bound, bool instant)
    {
        switch (bound)
        {
            case BoundFadeTarget.ScreenFade:
            {
                var sf = ScreenFade.Instance;
                if (sf != null)
                {
                    if (instant)
                    {
                        sf.ShowImmediate();
                    }
                    else
                    {
                        sf.FadeOut_Timeline();
                    }
                }
                break;
            }
            case BoundFadeTarget.InGameScreenFade:
            {
                var igsf = InGameScreenFade.Instance;
                if (igsf != null)
                {
                    if (instant)
                    {
                        igsf.ShowImmediate();
                    }
                    else
                    {
                        igsf.FadeOut_Timeline();
                    }
                }
                break;
            }
        }
    }

    private static void PlayFadeIn(BoundFadeTarget bound, bool instant)
    {
        switch (bound)
        {
            case BoundFadeTarget.ScreenFade:
            {
                var sf = ScreenFade.Instance;
                if (sf != null)
                {
                    if (instant)
                    {
                        // An instant fade-in hides the fade overlay through Clear.
                        sf.Clear();
                    }
                    else
                    {
                        sf.FadeIn_Timeline();
                    }
                }
                break;
            }
            case BoundFadeTarget.InGameScreenFade:
            {
                var igsf = InGameScreenFade.Instance;
                if (igsf != null)
                {
                    if (instant)
                    {
                        igsf.Clear();
                    }
                    else
                    {
                        igsf.FadeIn_Timeline();
                    }
                }
                break;
            }
        }
    }

    private static void Clear(BoundFadeTarget bound)
    {
        switch (bound)
        {
            case BoundFadeTarget.ScreenFade:
            {
                var sf = ScreenFade.Instance;
                if (sf != null)
                {
                    sf.Clear();
                }

                break;
            }
            case BoundFadeTarget.InGameScreenFade:
            {
                var igsf = InGameScreenFade.Instance;
                if (igsf != null)
                {
                    igsf.Clear();
                }

                break;
            }
        }
    }
}
