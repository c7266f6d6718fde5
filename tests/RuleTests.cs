using System;
using System.Collections;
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
            Application.internetReachability = NetworkReachability.NotReachable;
            Scene.Run(() => false, 1.2f);
            Assert.Empty(scene.server.users);

            Reply reply = new Reply();
            AccountManager.instance.GetBookLink("101", reply.Handler);
            Assert.False(reply.Wait());
            Assert.Equal("connection_error", reply.text);
            UserPreferences.instance.Language = "ru";
            AccountManager.instance.SignIn("kid@example.com", "secret1", reply.Handler);
            Assert.False(reply.Wait());
            Assert.Equal("Время ожидания запроса истекло. Проверьте подключение и попробуйте снова.", reply.text);

            Application.internetReachability = NetworkReachability.ReachableViaCarrierDataNetwork;
            Assert.True(Scene.Run(() => M5.ScenesManager.instance.data.Books.Count > 0));
            Assert.Single(scene.server.users);
        }

        [Fact]
        public void ARequestWithoutAnAnswerTimesOutAfterTenSeconds()
        {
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
                Assert.InRange(clock.Elapsed.TotalSeconds, 9.9, 12);
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void HashtableReadsConvertNumbersAndFallBackToTheDefault()
        {
            Hashtable ht = new Hashtable().AddValues("int", 7, "long", 8L, "double", 2.5, "text", "x", "list", new ArrayList());
            Assert.Equal(7L, ht.Get<long>("int"));
            Assert.Equal(8, ht.GetInt("long"));
            Assert.Equal(2, ht.Get("double", 0));
            Assert.Equal(7f, ht.Get<float>("int", 0));
            Assert.Equal(-1, ht.Get("text", -1));
            Assert.Equal(-1, ht.GetInt("missing", -1));
            Assert.Null(ht.Get<string>("int"));
            Assert.Same(ht["list"], ht.Get<ArrayList>("list"));
            Assert.Equal(5, ht.ToDictionary().Count);
        }

        [Fact]
        public void PrefsAreSavedAndReadBackButATemporaryOneNeverReachesAFile()
        {
            Application.persistentDataPath = Scene.NewDataFolder();
            Prefs.Data data = Prefs.Load("test-prefs");
            data.Set("text", "a");
            data.Set("number", 3);
            data.Set("volume", 0.5f);
            data.Set("flag", true);
            data.Set("table", new Hashtable().AddValue("key", "value"));
            data.Set("list", new ArrayList { "b", 4 });
            data.Set("gone", 1);
            data.DeleteKey("gone");
            Hashtable copy = data.GetData();
            copy.Clear();
            Assert.True(data.dirty);
            data.Save();
            Assert.False(data.dirty);

            Prefs.Data read = Prefs.Load("test-prefs");
            Assert.Equal("a", read.Get("text", string.Empty));
            Assert.Equal(3, read.Get("number", 0));
            Assert.Equal(0.5f, read.Get("volume", 0f));
            Assert.True(read.Get("flag", false));
            Assert.Equal("value", read.Get<Hashtable>("table", null)["key"]);
            Assert.Equal(new ArrayList { "b", 4 }, read.Get<ArrayList>("list", null));
            Assert.False(read.HasKey("gone"));

            Prefs.Data temporary = Prefs.Load("test-prefs", true);
            Assert.False(temporary.HasKey("text"));
            temporary.Set("text", "b");
            temporary.Save();
            Assert.Equal("a", Prefs.Load("test-prefs").Get("text", string.Empty));
        }
    }
}
