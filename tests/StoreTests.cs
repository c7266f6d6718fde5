/*
 * Covers the store side of the program against the server that Scene starts: coins and buying with
 * coins, receipt checks, book downloads and the badge, event upload in batches, app versions,
 * bonuses and rewards, the first-run and update awards, the rate prompt, stored preferences and
 * the banner's parent gate. Most tests start a Scene, wait for Started, then call a manager and
 * wait on its callback with Scene.Run or step frames directly. Some tests seed saved prefs in a
 * fresh data folder before building the Scene, so the program starts from that saved state.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AD;
using BookStore;
using BookStore.M5A;
using BookStore.Structure;
using M5;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StoreTests
    {
        static Data Data
        {
            get { return ScenesManager.instance.data; }
        }

        [Fact]
        public void CoinsRefreshPriceAndBuyingABookWithCoinsWhileAStoreReceiptStaysUnpaid()
        {
            using Scene scene = new Scene();
            Assert.True(scene.Started());
            CoinsManager coins = Data.coinsManager;
            bool? result = null;
            // The refresh reports through a bool callback; the 30 coins of a new account must then
            // be mirrored locally.
            coins.RefreshCoinsCount(r => result = r);
            Assert.True(Scene.Run(() => result != null));
            Assert.Equal(30, UserPreferences.instance.Coins);
            // A product the price list does not know is expected to cost 0.
            Assert.Equal(25, coins.GetPrice("book_star_garden"));
            Assert.Equal(0, coins.GetPrice("unknown"));

            result = null;
            // Buying book_sea_tales with coins is expected to fail and leave the server balance at
            // 30.
            coins.BuyBookByCoins("book_sea_tales", r => result = r);
            Assert.True(Scene.Run(() => result != null));
            Assert.False(result);
            Assert.Equal(30, scene.User.coins);

            result = null;
            // book_star_garden costs 25, so the server balance is expected to drop from 30 to 5.
            coins.BuyBookByCoins("book_star_garden", r => result = r);
            Assert.True(Scene.Run(() => result != null));
            Assert.True(result);
            Assert.Equal(5, scene.User.coins);
            Assert.True(Data.GetIsPurchased("book_star_garden"));
            Reply reply = new Reply();
            // Book 201 is refused in AccountTests until bought; its link now comes through, so the
            // coin purchase is expected to unlock it.
            AccountManager.instance.GetBookLink("201", reply.Handler);
            Assert.True(reply.Wait());

            bool? valid = null, isChecked = null;
            // A made-up receipt is expected to be checked but found invalid, and the purchase is
            // not recorded on the server.
            AccountManager.instance.CheckReceipt("store-receipt", "book_sea_tales", (v, c, id, error) => { valid = v; isChecked = c; }, false);
            Assert.True(Scene.Run(() => valid != null));
            Assert.False(valid);
            Assert.True(isChecked);
            Assert.DoesNotContain("book_sea_tales", scene.User.purchases);
        }

        [Fact]
        public void DownloadRaisesTheBadgeOnlyWhileTheStoreIsClosedUpTo99AndSignOutDropsPaidBooks()
        {
            using Scene scene = new Scene();
            Assert.True(scene.Started());
            BooksDownloadManager downloads = BooksDownloadManager.instance;
            Preferences preferences = Preferences.instance;
            int downloaded = 0;
            // Counts completed downloads so each step can wait for the next one.
            downloads.OnBookDownloaded += book => downloaded++;

            downloads.AddToQueue(Data.Books["101"]);
            Assert.True(Scene.Run(() => downloaded == 1));
            // The downloaded text must be written under the data folder at books/101.
            Assert.Equal("The Little Dragon\n", File.ReadAllText(Path.Combine(scene.dataPath, "books", "101")));
            // The badge stays at 0 while the store is open.
            Assert.Equal(0, preferences.BadgeCount);

            // Destroy only takes effect at the end of a frame, so the test waits until the store
            // instance compares equal to null.
            UnityEngine.Object.Destroy(BookStore.BookStore.instance);
            Assert.True(Scene.Run(() => BookStore.BookStore.instance == null));
            downloads.AddToQueue(Data.Books["102"]);
            Assert.True(Scene.Run(() => downloaded == 2));
            Assert.Equal(1, preferences.BadgeCount);
            // The badge is expected to stop at 99: one more download leaves it at 99.
            preferences.BadgeCount = 99;
            downloads.AddToQueue(Data.Books["101"]);
            Assert.True(Scene.Run(() => downloaded == 3));
            Assert.Equal(99, preferences.BadgeCount);

            // With downloads disabled the queue does not advance, so the sign-out below works on a
            // queue that still holds 201 and 102.
            downloads.enabled = false;
            downloads.AddToQueue(Data.Books["201"]);
            downloads.AddToQueue(Data.Books["102"]);
            bool? loggedOut = null;
            AccountManager.instance.Logout(success => loggedOut = success);
            Assert.True(Scene.Run(() => loggedOut != null));
            // Only 102 is left, so sign-out is expected to remove the book bought with coins and
            // keep the other.
            Assert.Equal(new[] { "102" }, downloads.queue.Select(b => b.id));
        }

        [Fact]
        public void EventsAreQueuedUploadedInBatchesAndRemovedOnTheReply()
        {
            using Scene scene = new Scene();
            Assert.True(scene.Started());
            UserPreferences prefs = UserPreferences.instance;
            // Waits until the start-up open event is on the server and nothing is left in the
            // local queue.
            Assert.True(Scene.Run(() => scene.ServerEvents.Contains("open") && !Scene.QueuedEvents.Any()));

            // Disabling AccountManager stops uploads; the pause and resume events plus book/open
            // make the three queued events.
            AccountManager.instance.enabled = false;
            FrameLoop.Pause(true);
            FrameLoop.Pause(false);
            prefs.SetEvent("book/open", "101");
            // 2.5 s of frames must pass without any of them reaching the server while uploads are
            // off.
            Scene.Run(() => false, 2.5f);
            Assert.DoesNotContain("pause", scene.ServerEvents);
            Assert.Equal(3, Scene.QueuedEvents.Count());

            AccountManager.instance.enabled = true;
            // Once re-enabled, the whole batch is expected to reach the server and be removed from
            // the local queue.
            Assert.True(Scene.Run(() => !Scene.QueuedEvents.Any()));
            Hashtable bookEvent = Scene.Events(scene.User.events).Single(e => (string)e["event"] == "book/open");
            Assert.Equal("101", bookEvent["book"]);
            // Each uploaded event is expected to carry the book id and the current user id.
            Assert.Equal(prefs.UserID, bookEvent["userID"]);
            Assert.Contains("pause", scene.ServerEvents);
            Assert.Contains("resume", scene.ServerEvents);

            // Quitting is expected to leave only a close event, saved in the user-prefs-sync file.
            FrameLoop.Quit();
            Prefs.Data saved = Prefs.Load("user-prefs-sync");
            Assert.Equal("close", Scene.Events(saved.GetData().Values).Single()["event"]);
        }

        [Fact]
        public void AppVersionsAreCachedAndReportNewOrNotNewUsers()
        {
            using Scene scene = new Scene();
            Assert.True(scene.Started());
            AppVersions versions = AccountManager.instance.appVersions;
            // The minimum version is expected to start at 10 with this app at 1.0 or above it.
            Assert.Equal(10, versions.GetMinVersion());
            Assert.True(versions.VersionThisOrGreater);
            Assert.Contains("user_isNew", scene.ServerEvents.Concat(Scene.QueuedEvents));

            // With versions 0.9 for android and 0.1 for ios on the server, this Android run is
            // expected to read 9 and to find the app no longer at or above it, reporting the user
            // as no longer new.
            scene.User.versions["android"] = "0.9";
            scene.User.versions["ios"] = "0.1";
            versions.LoadVersions();
            Assert.True(Scene.Run(() => Scene.QueuedEvents.Contains("user_change_to_notNew") || scene.ServerEvents.Contains("user_change_to_notNew")));
            Assert.Equal(9, versions.GetMinVersion());
            Assert.False(versions.VersionThisOrGreater);

            // While offline, a new AppVersions cannot load, but it is expected to give the last
            // known minimum, 9, which must therefore have been stored.
            Application.internetReachability = NetworkReachability.NotReachable;
            AppVersions cached = new AppVersions();
            cached.LoadVersions();
            Assert.False(cached.VersionsLoaded);
            Assert.Equal(9, cached.GetMinVersion());
        }

        [Fact]
        public void BonusesAreAvailableOnceRecurringOrNotOfflineAndAreClaimedOnce()
        {
            // Seeds a queued rate window in the saved prefs before the program starts, so the
            // program reads it on start-up.
            string folder = Scene.NewDataFolder();
            Application.persistentDataPath = folder;
            Prefs.Data saved = Prefs.Load("user-prefs");
            saved.Set("win_to_show", new ArrayList { "rateonstore" });
            saved.Save();

            using Scene scene = new Scene(dataPath: folder);
            // Right after construction the seeded window is read back as Rate, though with a
            // reward of 0.
            Assert.Equal(0, Data.bonusManager.GetBonusRewardToShow(out BonusManager.BonusType queued));
            Assert.Equal(BonusManager.BonusType.Rate, queued);
            Assert.True(scene.Started());
            BonusManager bonuses = Data.bonusManager;
            // The first-run award has been claimed by the time Started holds, so FirstTime is used
            // up.
            Assert.True(bonuses.BonusUsed(BonusManager.BonusType.FirstTime));
            Assert.False(bonuses.CheckAvailable(BonusManager.BonusType.FirstTime));
            Assert.True(bonuses.CheckAvailable(BonusManager.BonusType.DailyBonus));
            Application.internetReachability = NetworkReachability.NotReachable;
            // Offline the daily bonus is reported unavailable, unless CheckAvailable is called
            // with true.
            Assert.False(bonuses.CheckAvailable(BonusManager.BonusType.DailyBonus));
            Assert.True(bonuses.CheckAvailable(BonusManager.BonusType.DailyBonus, true));
            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;

            // A reload asked for while the award's reload is in flight is skipped.
            Assert.True(Scene.Run(() => !bonuses.inUpdate));
            bool? first = null;
            int secondCalls = 0;
            bool second = true;
            // Two claims back to back: the first is expected to succeed and the second to be
            // answered exactly once with false, so the bonus cannot be claimed twice.
            bonuses.UseBonus(BonusManager.BonusType.DailyBonus, r => first = r);
            bonuses.UseBonus(BonusManager.BonusType.DailyBonus, r => { secondCalls++; second = r; });
            Assert.True(Scene.Run(() => first != null));
            Assert.True(first);
            Assert.Equal(1, secondCalls);
            Assert.False(second);
            // The daily bonus adds 5 coins to the 30 already there, giving 35, and the local time
            // of the last claim is set to now.
            Assert.Equal(35, scene.User.coins);
            Assert.InRange(UserPreferences.instance.LastDailyBonusReceive, UserPreferences.instance.UnixTimeNow() - 60, UserPreferences.instance.UnixTimeNow());
            Assert.True(Scene.Run(() => !bonuses.CheckAvailable(BonusManager.BonusType.DailyBonus)));
            Assert.Equal(5, bonuses.GetCoins(BonusManager.BonusType.DailyBonus));

            // Claimed on another device: the server refuses it.
            scene.User.bonuses["register"] = 1;
            bool? refused = null;
            bonuses.UseBonus(BonusManager.BonusType.Register, r => refused = r);
            Assert.True(Scene.Run(() => refused != null));
            Assert.False(refused);
            // After the server refuses the claim, the Register bonus must not be marked used on
            // the device.
            Assert.False(bonuses.BonusUsed(BonusManager.BonusType.Register));

            // Rate is queued twice with Register between; Rate (15) comes first, then Register
            // (20), then nothing, so the repeated Rate entry does not give a second window.
            bonuses.SetWindowToShow(BonusManager.BonusType.Rate);
            bonuses.SetWindowToShow(BonusManager.BonusType.Register);
            bonuses.SetWindowToShow(BonusManager.BonusType.Rate);
            Assert.Equal(15, bonuses.GetBonusRewardToShow(out BonusManager.BonusType type));
            Assert.Equal(BonusManager.BonusType.Rate, type);
            bonuses.SetWindowShowed(BonusManager.BonusType.Rate);
            Assert.Equal(20, bonuses.GetBonusRewardToShow(out type));
            Assert.Equal(BonusManager.BonusType.Register, type);
            bonuses.SetWindowShowed(BonusManager.BonusType.Register);
            Assert.Equal(0, bonuses.GetBonusRewardToShow(out type));
        }

        [Fact]
        public void FirstRunAwardThenRewardsWaitWhileAWindowIsOpen()
        {
            using Scene scene = new Scene();
            Assert.True(scene.Started());
            WindowsController windows = WindowsController.instance;
            // The first-run award window shows the 30 coins, and the store's coin counter catches
            // up over frames.
            Assert.Equal("+30", windows.coinsAwardFirst.text.text);
            Assert.True(Scene.Run(() => BookStore.BookStore.instance.booksM4View.coinsText.text == "30"));
            windows.coinsAwardFirst.Hide();

            BonusRewardController rewards = BookStore.BookStore.instance.bonusRewardController;
            ADManager.instance.pendingReward = new ADReward { BonusID = "video", Coins = 7 };
            // With windowIsActive set during CheckBonuses, the video reward is only queued, not
            // shown.
            BasePopupM4.windowIsActive = true;
            rewards.CheckBonuses();
            BasePopupM4.windowIsActive = false;
            windows.ratePopup.Show();
            // The rate popup is open, so TryShowReward must hold the reward back and leave it at
            // the head of the queue.
            rewards.TryShowReward();
            Assert.False(windows.coinsAward.gameObject.activeSelf);
            Assert.Equal("video", rewards.GetNextRewardToShow().bonusId);

            windows.ratePopup.Hide();
            rewards.TryShowReward();
            Assert.True(windows.coinsAward.gameObject.activeSelf);
            Assert.Equal("+7", windows.coinsAward.text.text);
            Assert.Null(rewards.GetNextRewardToShow());
            // Showing the video reward is expected to mark it used with the key video_used.
            Assert.True(UserPreferences.instance.prefs.HasKey("video_used"));

            // A used reward queued again is dropped, and the one below it is shown.
            windows.coinsAward.Hide();
            // Queues register for 20 coins, then the already used video reward again; the video
            // one is dropped and +20 is shown with nothing left in the queue.
            rewards.SetRewardToShow("register", 20);
            ADManager.instance.pendingReward = new ADReward { BonusID = "video", Coins = 7 };
            rewards.CheckBonuses();
            Assert.Equal("+20", windows.coinsAward.text.text);
            Assert.Null(rewards.GetNextRewardToShow());
        }

        [Fact]
        public void UpdatedUserGetsTheBooksAwardInPlaceOfTheFirstRunCoins()
        {
            // Seeds coins, spent coins and book 201 in the user-data-m4 prefs before the program
            // starts.
            string folder = Scene.NewDataFolder();
            Application.persistentDataPath = folder;
            Prefs.Data previous = Prefs.Load("user-data-m4");
            previous.Set("coins", 50);
            previous.Set("spent_coins", 20);
            previous.Set("books", new ArrayList { "201" });
            previous.Save();

            using Scene scene = new Scene(dataPath: folder);
            // With that older data the books award is expected instead of the first-run coins; 0.3
            // s later the server still has 0 coins and no purchases, so nothing is granted a
            // second time.
            Assert.True(Scene.Run(() => WindowsController.instance.booksAward.gameObject.activeSelf));
            Assert.True(UserPreferences.instance.UserM4Updated);
            Scene.Run(() => false, 0.3f);
            Assert.Equal(0, scene.User.coins);
            Assert.Empty(scene.User.purchases);
            Assert.False(WindowsController.instance.coinsAwardFirst.gameObject.activeSelf);
        }

        [Fact]
        public void RatePromptShowsOnceASessionAndUsesUpOnlyTheFirstStageThatQualifies()
        {
            using Scene scene = new Scene();
            Assert.True(scene.Started());
            UserPreferences prefs = UserPreferences.instance;
            WindowBase ratePopup = WindowsController.instance.ratePopup;
            // Sets every condition for the prompt: started from a book, session 20 and read count
            // raised to 2 in two steps.
            prefs.isStartFromBook = true;
            prefs.Session = 20;
            prefs.BooksReadCount = 1;
            prefs.BooksReadCount = 2;

            // With RateUs already set, the prompt must not show.
            Preferences.instance.RateUs = true;
            AccountManager.instance.ShowNativeRateInAvailable();
            Assert.False(ratePopup.gameObject.activeSelf);
            Preferences.instance.RateUs = false;
            AccountManager.instance.ShowNativeRateInAvailable();
            Assert.True(ratePopup.gameObject.activeSelf);
            // Only the first stage is used up: its flag turns false, the third stage's key is
            // never written and the show count is 1.
            Assert.False(prefs.prefs.Get("show_native_first_rate_10", true));
            Assert.False(prefs.prefs.HasKey("show_native_third_rate"));
            Assert.Equal(1, prefs.rateShowCount);

            ratePopup.Hide();
            // A second request in the same session must not show the popup again.
            AccountManager.instance.ShowNativeRateInAvailable();
            Assert.False(ratePopup.gameObject.activeSelf);
        }

        [Fact]
        public void StorePreferencesClampFlagAndSaveOnPauseAndQuit()
        {
            using Scene scene = new Scene();
            Preferences preferences = Preferences.instance;
            int coinsChanged = -1;
            preferences.onCoinsChange += c => coinsChanged = c;
            // Coins are clamped at 0, and the change event passes on the new count.
            preferences.Coins = -5;
            Assert.Equal(0, preferences.Coins);
            preferences.Coins = 12;
            Assert.Equal(12, preferences.Coins);
            Assert.Equal(12, coinsChanged);
            // Volumes are clamped to the range 0 to 1, so 1.5 gives 1 and -1 gives 0.
            preferences.MusicVolume = 1.5f;
            preferences.SoundFXVolume = -1;
            Assert.Equal(1f, preferences.MusicVolume);
            Assert.Equal(0f, preferences.SoundFXVolume);
            bool external = false;
            preferences.onUseExternalStorageChange += value => external = value;
            preferences.UseExternalStorage = true;
            Assert.True(external);

            preferences.BadgeCount = 5;
            // Setting the badge does not write it to disk; the pause does, and external storage
            // lands in a separate prefs file.
            Assert.Equal(0, Prefs.Load("store-prefs").Get("badge_count", 0));
            FrameLoop.Pause(true);
            Assert.Equal(5, Prefs.Load("store-prefs").Get("badge_count", 0));
            Assert.True(Prefs.Load("prefs").Get("use_external_storage", false));
            preferences.BadgeCount = 6;
            // The value set after the pause is written by Quit, together with the coins.
            FrameLoop.Quit();
            Assert.Equal(6, Prefs.Load("store-prefs").Get("badge_count", 0));
            Assert.Equal(12, Prefs.Load("store-prefs").Get("coins", 0));
        }

        [Fact]
        public void UserPreferencesLanguageLoginAlertAndTimeHelpers()
        {
            using Scene scene = new Scene();
            UserPreferences prefs = UserPreferences.instance;
            int changes = 0;
            prefs.onLanguageChange += () => changes++;
            try
            {
                Assert.Equal("en", prefs.Language);
                prefs.Language = "ru";
                Assert.Equal("ru", I2.Loc.LocalizationManager.CurrentLanguageCode);
                // A language code with no localization leaves the current one at ru but is still
                // saved, and the change event fires for both settings.
                prefs.Language = "de";
                Assert.Equal("ru", I2.Loc.LocalizationManager.CurrentLanguageCode);
                Assert.Equal("de", Prefs.Get("language", string.Empty));
                Assert.Equal(2, changes);
            }
            finally
            {
                I2.Loc.LocalizationManager.CurrentLanguageCode = "en";
            }

            // The login alert is allowed only when started from a book; using it blocks it, a show
            // date of -1 allows it again, and a show count of 3 blocks it.
            Assert.False(prefs.CanShowAlertLogin);
            prefs.isStartFromBook = true;
            Assert.True(prefs.CanShowAlertLogin);
            prefs.UseLoginAlert();
            Assert.False(prefs.CanShowAlertLogin);
            prefs.AlertLoginShowDate = -1;
            Assert.True(prefs.CanShowAlertLogin);
            prefs.AlertLoginShowCount = 3;
            Assert.False(prefs.CanShowAlertLogin);

            // 86400 s after the epoch is 2 January 1970 UTC, which DateString is expected to give
            // in the Russian form shown.
            Assert.Equal(86400, prefs.UnixTime(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc)));
            Assert.Equal("2 Января 1970 года", prefs.DateString(86400));
            prefs.ServerSyncTime = 5000;
            // Server time is the sync time plus the time passed since it was set, so it stays
            // within 2 s of 5000 here.
            Assert.InRange(prefs.CurrentServerTime, 5000, 5002);
            // 86460 s is one day plus a minute, so the offline daily bonus shows; 86340 s is a
            // minute short of a day, so it does not.
            prefs.LastDailyBonusReceive = prefs.UnixTimeNow() - 86460;
            Assert.True(prefs.ShowOfflineDailyBonus);
            prefs.LastDailyBonusReceive = prefs.UnixTimeNow() - 86340;
            Assert.False(prefs.ShowOfflineDailyBonus);
            // Only the part before the slash is expected to be kept.
            SystemInfo.operatingSystem = "Android OS 8.0 / API-26";
            Assert.Equal("Android OS 8.0", prefs.OperationSystemInfo);
        }

        [Fact]
        public void BookBannerClickPassesTheParentGateAndResumeChecksTheAdConfig()
        {
            using Scene scene = new Scene();
            Assert.True(scene.Started());
            GameObject bannerObject = new GameObject("Banner");
            ADBanner ad = bannerObject.AddComponent<ADBanner>();
            BookBanner banner = bannerObject.AddComponent<BookBanner>();
            banner.adBanner = ad;
            ParentGateWindow gate = WindowsController.instance.parentGate;

            // A banner click opens the parent gate with a question of the form a x b.
            banner.BannerClick();
            Assert.True(gate.gameObject.activeSelf);
            Match question = Regex.Match(gate.text.text, @"(\d+) x (\d+)");
            int answer = int.Parse(question.Groups[1].Value) * int.Parse(question.Groups[2].Value);
            // A wrong answer closes the gate without counting a click; the right product counts
            // one.
            gate.Answer(answer + 1);
            Assert.False(gate.gameObject.activeSelf);
            Assert.Equal(0, ad.clicks);
            banner.BannerClick();
            question = Regex.Match(gate.text.text, @"(\d+) x (\d+)");
            gate.Answer(int.Parse(question.Groups[1].Value) * int.Parse(question.Groups[2].Value));
            Assert.Equal(1, ad.clicks);
            // When signed in, the click goes through without the gate.
            ad.IsLogin = true;
            banner.BannerClick();
            Assert.Equal(2, ad.clicks);

            // With a book config present, a resume followed by one frame loads the ad once and the
            // banner stays.
            ADManager.instance.configs.Add("book");
            FrameLoop.Pause(false);
            FrameLoop.RunFrame();
            Assert.Equal(1, ad.loads);
            Assert.True(bannerObject);
            ADManager.instance.configs.Clear();
            // Without configs, the resume destroys the banner object, which compares equal to
            // false only after the frame ends, and the store's single slot is named Empty.
            FrameLoop.Pause(false);
            FrameLoop.RunFrame();
            Assert.False(bannerObject);
            Assert.Equal("Empty", BookStore.BookStore.instance.booksM4View.slots.Single().name);
        }
    }
}
