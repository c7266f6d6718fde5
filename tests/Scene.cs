/*
 * Test helpers shared by the test classes: Scene sets the static Application values, clears the ad
 * configs, starts a StoreServer on a free loopback port and adds the ScenesManager object that
 * starts the program, and Run drives frames until a condition holds or time runs out. Reply turns
 * an account callback into a wait over frames. The assembly attribute turns off parallel test runs
 * because FrameLoop, Application and each manager's instance are static and every Scene takes them
 * over.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BookStore;
using BookStore.M5A;
using M5;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One run of the program as the host starts it: a data folder, the server stand-in on a free
    /// port of 127.0.0.1 and the ScenesManager object. Dispose quits and stops the server.
    /// </summary>
    sealed class Scene : IDisposable
    {
        public readonly StoreServer server;
        public readonly string dataPath;

        public Scene(int serverVersion = 1, string dataPath = null)
        {
            // A given folder is reused so that a test can seed saved prefs before the program
            // starts.
            this.dataPath = dataPath ?? NewDataFolder();
            Application.persistentDataPath = this.dataPath;
            Application.platform = RuntimePlatform.Android;
            Application.version = "1.0";
            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            // ADManager.instance outlives each test, so configs added by one test are cleared
            // here.
            AD.ADManager.instance.configs.Clear();
            server = new StoreServer(FreePort(), serverVersion);
            server.Start();
            new GameObject("ScenesManager").AddComponent<ScenesManager>().Url = server.Url;
        }

        public static string NewDataFolder()
        {
            return Directory.CreateTempSubdirectory("bookstore-tests").FullName;
        }

        /// <summary>
        /// Binds port 0 so the system picks a free loopback port, reads it and releases it for the
        /// server to bind.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Returns whether the condition came true within the given seconds, 10 by default.
        /// </summary>
        public static bool Run(Func<bool> condition, float seconds = 10)
        {
            return FrameLoop.RunUntil(condition, seconds);
        }

        /// <summary>
        /// Registered, catalogue and versions loaded, first-run coins award shown.
        /// </summary>
        public bool Started()
        {
            return Run(() => ScenesManager.instance.data.Books.Count > 0
                && AccountManager.instance.appVersions.VersionsLoaded
                && WindowsController.instance.coinsAwardFirst.gameObject.activeSelf);
        }

        /// <summary>
        /// Finds the server account whose key matches the user key stored on the device.
        /// </summary>
        public StoreServer.User User
        {
            get { return server.users.Find(u => u.key == UserPreferences.instance.userKey); }
        }

        public static IEnumerable<Hashtable> Events(ICollection events)
        {
            return events.Cast<Hashtable>();
        }

        public IEnumerable<string> ServerEvents
        {
            get { return Events(User.events).Select(e => (string)e["event"]); }
        }

        /// <summary>
        /// Names of events still waiting in the sync prefs, not yet uploaded to the server.
        /// </summary>
        public static IEnumerable<string> QueuedEvents
        {
            get { return Events(UserPreferences.instance.prefsToSync.GetData().Values).Select(e => (string)e["event"]); }
        }

        public void Dispose()
        {
            // Quit comes first; as StoreTests shows, quitting writes the saved prefs, which must
            // happen before the folder is deleted.
            FrameLoop.Quit();
            server.Stop();
            Directory.Delete(dataPath, true);
        }
    }

    /// <summary>
    /// Catches the (text, success) callback of an account call and waits for it over frames.
    /// </summary>
    sealed class Reply
    {
        public string text;
        bool? success;

        public Action<string, bool> Handler
        {
            get { return (t, s) => { text = t; success = s; }; }
        }

        /// <summary>
        /// Fails the test if no reply arrives within the given seconds, returns whether it
        /// succeeded and clears the success flag so the same Reply can wait for the next call; text
        /// keeps the last message.
        /// </summary>
        public bool Wait(float seconds = 10)
        {
            Xunit.Assert.True(Scene.Run(() => success != null, seconds), "no reply");
            bool result = success == true;
            success = null;
            return result;
        }
    }
}
