/*
 * Plays a frame animation on a UI Image by stepping through a sprite array on a coroutine. When
 * ping-pong is on it runs forwards and then backwards; otherwise it wraps to the start.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;


public class Dragon : MonoBehaviour
{
    public Image image;
    

    public Sprite[] sprites;
    /// <summary>
    /// Seconds each frame stays on screen.
    /// </summary>
    public float animationSpeed;

    public bool loop = true;
    public bool pinpong = true;
    public bool playOnEnable = true;

    void OnEnable()
    {
        if (this.playOnEnable)
        {
            // Started by name so that StopCoroutine with the same name in OnDisable can stop it.
            StartCoroutine("Animate");
        }
    }

    void OnDisable()
    {

        StopCoroutine("Animate");
    }

    public IEnumerator Animate()
    {
        bool forward = true;

        int i = 0;
        bool play = true;

        // sprites must hold at least one frame, as index 0 is shown first.
        int count = sprites.Length;

        while (play)
        {

            this.image.sprite = this.sprites[i];

            yield return new WaitForSeconds(this.animationSpeed);

            if (forward)
            {
                i++;
                if (i == count)
                {
                    if (loop == false)
                    {
                        // With loop off, the last shown frame stays on the image.
                        break;
                    }
                    if (pinpong)
                    {
                        forward = false;
                        // Ping-pong with 3 frames shows 0,1,2,2,1,0,0,1. Each end frame is shown
                        // twice because i steps back to the last index rather than the one before
                        // it.
                        i = i - 1;
                    }
                    else
                    {
                        i = 0;
                    }
                }
            }
            else
            {
                i--;
                if (i < 0)
                {
                    if (loop == false)
                    {
                        break;
                    }
                    if (pinpong)
                    {
                        forward = true;
                        i = i + 1;
                    }
                    else
                    {
                        i = count - 1;
                    }
                }
            }

        }


    }



}
