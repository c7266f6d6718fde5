/*
 * Checks single UI components without a server: each test builds its own GameObjects, drives
 * frames through FrameLoop and asserts on timings, positions, alpha, sprites and fonts. Dispose
 * quits the frame loop and sets the language back to en, so objects and the language chosen by one
 * test do not carry into the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BookStore;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class ComponentTests : IDisposable
    {
        public void Dispose()
        {
            FrameLoop.Quit();
            I2.Loc.LocalizationManager.CurrentLanguageCode = "en";
        }

        [Fact]
        public void TopMenuSlidesInAfterItsDelayAndDeactivatesBeforeCallingBack()
        {
            GameObject canvas = new GameObject("Canvas");
            // RectTransform is asked for so that the object gets a RectTransform, which the cast
            // below needs.
            GameObject menuObject = new GameObject("TopMenu", typeof(RectTransform));
            menuObject.transform.SetParent(canvas.transform);
            // A second child of the canvas lets the sibling check show that Show moves the menu to
            // the last place, index 1.
            new GameObject("Page").transform.SetParent(canvas.transform);
            RectTransform rect = (RectTransform)menuObject.transform;
            // y 200 is the hidden position and 0 the shown one, as the asserts below expect.
            rect.anchoredPosition = new Vector2(0, 200);
            menuObject.SetActive(false);
            TopMenu menu = menuObject.AddComponent<TopMenu>();

            bool shown = false;
            Stopwatch clock = Stopwatch.StartNew();
            menu.Show(() => shown = true);
            Assert.True(menuObject.activeSelf);
            Assert.Equal(1, menuObject.transform.GetSiblingIndex());
            // After 0.05 s the menu must not have moved, because the slide waits for a delay
            // first.
            Scene.Run(() => false, 0.05f);
            Assert.Equal(200f, rect.anchoredPosition.y);
            Assert.True(Scene.Run(() => shown));
            // Delay plus slide are expected to take between 0.35 s and 2 s of wall-clock time.
            Assert.InRange(clock.Elapsed.TotalSeconds, 0.35, 2);
            Assert.Equal(0f, rect.anchoredPosition.y);

            bool activeWhenCalledBack = true;
            // The callback records whether the object was still active when it ran; the test
            // expects it inactive, so Hide deactivates before calling back, and the menu is back
            // at y 200.
            menu.Hide(() => activeWhenCalledBack = menuObject.activeSelf);
            Assert.True(Scene.Run(() => !activeWhenCalledBack));
            Assert.Equal(200f, rect.anchoredPosition.y);
        }

        [Fact]
        public void LoadingScreenFadesInBlockingInputAndFadesOutThenHides()
        {
            GameObject screenObject = new GameObject("LoadingScreen");
            LoadingScreen screen = screenObject.AddComponent<LoadingScreen>();
            screen.canvasGroup = screenObject.AddComponent<CanvasGroup>();
            GameObject particleObject = new GameObject("Particle");
            particleObject.transform.SetParent(screenObject.transform);
            screen.particle = particleObject.AddComponent<ParticleSystem>();
            EventSystem eventSystem = new GameObject("EventSystem").AddComponent<EventSystem>();
            // The screen starts inactive, so Play must activate it; its child particle being
            // active in the hierarchy shows that it did.
            screenObject.SetActive(false);

            Stopwatch clock = Stopwatch.StartNew();
            screen.Play();
            // Input is blocked by disabling the event system as soon as Play is called, not when
            // the fade ends.
            Assert.False(eventSystem.enabled);
            Assert.True(particleObject.activeInHierarchy);
            Assert.Equal(0f, screen.canvasGroup.alpha);
            Scene.Run(() => false, 0.2f);
            // Midway through the fade, alpha must lie strictly between 0 and 1, which shows a
            // gradual fade rather than a jump.
            Assert.InRange(screen.canvasGroup.alpha, 0.01f, 0.99f);
            Assert.True(Scene.Run(() => screen.canvasGroup.alpha == 1));
            Assert.InRange(clock.Elapsed.TotalSeconds, 0.45, 2);

            clock.Restart();
            // Stop restores input and hides the particle at once, while the screen itself is
            // deactivated only after a fade-out of at least 0.45 s.
            screen.Stop();
            Assert.True(eventSystem.enabled);
            Assert.False(particleObject.activeSelf);
            Assert.True(Scene.Run(() => !screenObject.activeSelf));
            Assert.InRange(clock.Elapsed.TotalSeconds, 0.45, 2);

            // Play(false) is expected to leave the event system enabled, so input is not blocked.
            screen.Play(false);
            Assert.True(eventSystem.enabled);
        }

        /// <summary>
        /// Builds a Dragon with three sprites, sets loop and ping-pong, then activates it and
        /// records the index of the sprite shown after activation and after each of the given
        /// number of frames (-1 for a sprite outside the array). It then disables the component,
        /// clears the sprite and runs one frame to check that a disabled Dragon no longer sets
        /// sprites.
        /// </summary>
        static List<int> Animate(bool loop, bool pingPong, int frames)
        {
            Sprite[] sprites = { new Sprite(), new Sprite(), new Sprite() };
            GameObject dragonObject = new GameObject("Dragon");
            // The object is inactive while the fields are set, so the animation starts only at
            // SetActive(true), with image, sprites and modes already in place.
            dragonObject.SetActive(false);
            Dragon dragon = dragonObject.AddComponent<Dragon>();
            dragon.image = dragonObject.AddComponent<Image>();
            dragon.sprites = sprites;
            dragon.loop = loop;
            dragon.pinpong = pingPong;
            dragonObject.SetActive(true);
            List<int> shown = new List<int> { Array.IndexOf(sprites, dragon.image.sprite) };
            for (int i = 0; i < frames; i++)
            {
                FrameLoop.RunFrame();
                shown.Add(Array.IndexOf(sprites, dragon.image.sprite));
            }
            dragon.enabled = false;
            dragon.image.sprite = null;
            FrameLoop.RunFrame();
            Assert.Null(dragon.image.sprite);
            return shown;
        }

        [Fact]
        public void DragonLoopsPingPongsOrPlaysOnceAndStopsWhenDisabled()
        {
            // With loop and ping-pong each end frame is shown twice (0,1,2,2,1,0,0,1); loop alone
            // wraps 2 to 0; without loop the animation stops on the last sprite even with
            // ping-pong on.
            Assert.Equal(new[] { 0, 1, 2, 2, 1, 0, 0, 1 }, Animate(true, true, 7));
            Assert.Equal(new[] { 0, 1, 2, 0, 1, 2 }, Animate(true, false, 5));
            Assert.Equal(new[] { 0, 1, 2, 2, 2 }, Animate(false, true, 4));
        }

        [Fact]
        public void LocalizedObjectsAndLabelFontsFollowTheLanguageEvenWhileHidden()
        {
            GameObject root = new GameObject("Flags");
            // The flag root and the label are inactive while their components are added and set
            // up, which shows that the components act on hidden objects too.
            root.SetActive(false);
            GameObject english = new GameObject("en");
            GameObject russian = new GameObject("ru");
            english.transform.SetParent(root.transform);
            russian.transform.SetParent(root.transform);
            LocalizeGameObject flags = root.AddComponent<LocalizeGameObject>();
            flags.objects = new[]
            {
                new LocalizeGameObject.LangObject { go = english, code = "en" },
                new LocalizeGameObject.LangObject { go = russian, code = "ru" },
            };
            Font defaultFont = new Font();
            Font russianFont = new Font();
            GameObject label = new GameObject("Label");
            label.SetActive(false);
            LocalizeLabelFont labelFont = label.AddComponent<LocalizeLabelFont>();
            labelFont.text = label.AddComponent<Text>();
            labelFont.defaultFont = defaultFont;
            labelFont.defaultSize = 20;
            // Both entries share the code ru; the test expects the first entry's font and the
            // default size 20, not the 30 of the second entry.
            labelFont.langTexts = new[]
            {
                new LocalizeLabelFont.LangText { font = russianFont, code = "ru" },
                new LocalizeLabelFont.LangText { size = 30, code = "ru" },
            };
            root.SetActive(true);
            label.SetActive(true);
            Assert.True(english.activeSelf);
            Assert.False(russian.activeSelf);
            Assert.Same(defaultFont, labelFont.text.font);

            // The root is hidden again before the language changes, so the swap of flags and font
            // must happen while it is inactive.
            root.SetActive(false);
            I2.Loc.LocalizationManager.CurrentLanguageCode = "ru";
            Assert.True(russian.activeSelf);
            Assert.False(english.activeSelf);
            Assert.Same(russianFont, labelFont.text.font);
            Assert.Equal(20, labelFont.text.fontSize);
        }
    }
}
