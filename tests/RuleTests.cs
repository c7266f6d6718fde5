/*
 * Checks the network rules: with no reachability, requests fail at once with a connection error
 * text that follows the chosen language, while start-up registration waits and goes through once
 * the network is back. A server that accepts the connection but never answers must make a request
 * fail after about ten seconds. Dispose quits the frame loop and resets the language to en.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BookStore;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class RuleTests : IDisposable
    {
        public void Dispose()
        {
            FrameLoop.Quit();
            I2.Loc.LocalizationManager.CurrentLanguageCode = "en";
        }

        [Fact]
        public void OfflineRequestsFailAtOnceAndRegistrationWaitsForTheNetwork()
        {
            using Scene scene = new Scene();
            // Reachability is cut before the first frame, so 1.2 s of frames must pass without any
            // user reaching the server.
            Application.internetReachability = NetworkReachability.NotReachable;
            Scene.Run(() => false, 1.2f);
            Assert.Empty(scene.server.users);
            bool? initialized = null;
            // Initialize is expected to report false before any frame runs, so an offline check
            // answers at once.
            AccountManager.instance.Initialize(r => initialized = r);
            Assert.False(initialized);

            Reply reply = new Reply();
            AccountManager.instance.GetBookLink("101", reply.Handler);
            Assert.False(reply.Wait());
            Assert.Equal("connection_error", reply.text);
            // With the language set to ru, the same kind of failure must come back as Russian
            // text.
            UserPreferences.instance.Language = "ru";
            AccountManager.instance.SignIn("kid@example.com", "secret1", reply.Handler);
            Assert.False(reply.Wait());
            Assert.Equal("Время ожидания запроса истекло. Проверьте подключение и попробуйте снова.", reply.text);

            // Mobile data counts as reachable: the catalogue loads and exactly one user is
            // registered.
            Application.internetReachability = NetworkReachability.ReachableViaCarrierDataNetwork;
            Assert.True(Scene.Run(() => M5.ScenesManager.instance.data.Books.Count > 0));
            Assert.Single(scene.server.users);
        }

        [Fact]
        public void ARequestWithoutAnAnswerTimesOutAfterTenSeconds()
        {
            // Port 0 picks a free port; the listener is started but never accepts or answers, so
            // the request can only end by timeout.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                using Scene scene = new Scene();
                M5.ScenesManager.instance.Url = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port;
                string error = null;
                Stopwatch clock = Stopwatch.StartNew();
                AccountManager.instance.SendDataRequestToServer(new[] { "misc/server_time" }, null, false, data => error = "answered", e => error = e);
                Assert.True(Scene.Run(() => error != null, 15));
                Assert.Equal("connection_error", error);
                // The window of 9.9 s to 12 s pins the timeout near ten seconds while allowing for
                // frame and scheduling lag.
                Assert.InRange(clock.Elapsed.TotalSeconds, 9.9, 12);
            }
            finally
            {
                silent.Stop();
            }
        }
    }
}
