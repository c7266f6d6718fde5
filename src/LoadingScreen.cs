/*
 * Shows a fading overlay with a particle effect and can block all UI input while it is up by
 * disabling the current EventSystem. Play and Stop are meant to be paired: Stop re-enables the
 * EventSystem that Play disabled, then fades out and deactivates the object.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class LoadingScreen : MonoBehaviour
{
    public CanvasGroup canvasGroup;
    EventSystem eventSystem;
    public ParticleSystem particle;

    public void Play(bool disableEventSystem = true)
    {
        if (disableEventSystem)
        {
            if (eventSystem == null)
            {
                eventSystem = EventSystem.current;
            }
            if (eventSystem != null && eventSystem.enabled)
            {
                eventSystem.enabled = false;
            }
        }

		// Alpha is reset before activation so the fade always starts invisible.
		canvasGroup.alpha = 0;
        gameObject.SetActive(true);

        particle.gameObject.SetActive(true);

        // Cancels any running fade on this group so a new fade does not fight an old one.
        Tween.Stop(canvasGroup);

        // Value(0.5f, 0) runs for 0.5 s with no delay, from 0 to 1; check the Tween API before
        // changing these arguments.
        Tween.Value(0.5f, 0)
            .OnUpdate(f => { canvasGroup.alpha = f; })
             .Target(canvasGroup)
            .Start();
    }


    public void Stop()
    {
        if (eventSystem != null)
        {
            eventSystem.enabled = true;
        }
        eventSystem = null;
        particle.gameObject.SetActive(false); 

        Tween.Stop(canvasGroup);
        // To(0) makes this fade end at zero. The object is deactivated and a garbage collection is
        // forced only when the fade completes.
        Tween.Value(0.5f, 0).To(0)
            .OnUpdate(f => { canvasGroup.alpha = f; })
            .Target(canvasGroup)
            .OnComplete(() => {
            gameObject.SetActive(false);
                System.GC.Collect();

        })
            .Start();
    }
}
