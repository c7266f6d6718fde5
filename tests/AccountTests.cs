/*
 * Drives the account features end to end through AccountManager and UserPreferences against the
 * server that Scene starts, waiting over frames with Scene.Run or Reply.Wait before each
 * assertion. The tests cover start-up registration and catalogue load, sign-up, sign-out and
 * sign-in, social sign-in, password and email changes, book links, favourites and ratings.
 * Failures come back through the (text, success) callback, and the tests compare that text with
 * exact expected strings, so a change in message wording or field order shows up here.
 */
using System;
using System.Linq;
using BookStore;
using BookStore.M5A;
using M5;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class AccountTests
    {
        [Fact]
        public void StartRegistersLoadsCatalogueAndAlertsOnceNoWindowIsOpen()
        {
            using Scene scene = new Scene(serverVersion: 2);
            // The rate popup is opened before the first frame runs, so the update alert expected
            // from server version 2 must stay hidden until the popup closes.
            WindowsController.instance.ratePopup.Show();
            UserPreferences prefs = UserPreferences.instance;
            Assert.True(Scene.Run(() => ScenesManager.instance.data.Books.Count > 0 && prefs.NeedToUpdateApp));
            // The expected id is 1@- followed by the first six characters of the user key; once
            // signed out, the next test expects the prefix 2@- instead.
            Assert.Equal("1@-" + prefs.userKey.Substring(0, 6), prefs.UserID);
            Assert.Equal(new[] { "101", "102", "201", "202" }, ScenesManager.instance.data.Books.Keys.OrderBy(k => k));
            // The sync time must lie within the last minute of the local clock, which allows for a
            // slow start without accepting a stale value.
            Assert.InRange(prefs.ServerSyncTime, prefs.UnixTimeNow() - 60, prefs.UnixTimeNow());

            // A condition that never holds just lets 0.2 s of frames pass; the alert is still
            // expected to be hidden because the rate popup is open.
            Scene.Run(() => false, 0.2f);
            Assert.False(WindowsController.instance.updateAlert.gameObject.activeSelf);
            WindowsController.instance.ratePopup.Hide();
            Assert.True(Scene.Run(() => WindowsController.instance.updateAlert.gameObject.activeSelf));

            // Quitting and adding a new ScenesManager leaves Application.persistentDataPath and
            // the server as Scene set them, so this restarts the program on the same saved data;
            // the alert and the same four books are expected again.
            FrameLoop.Quit();
            new GameObject("ScenesManager").AddComponent<ScenesManager>().Url = scene.server.Url;
            Assert.True(Scene.Run(() => WindowsController.instance.updateAlert.gameObject.activeSelf));
            Assert.Equal(new[] { "101", "102", "201", "202" }, ScenesManager.instance.data.Books.Keys.OrderBy(k => k));
        }

        [Fact]
        public void SignUpSignOutAndSignInWithFieldErrors()
        {
            using Scene scene = new Scene();
            Assert.True(scene.Started());
            AccountManager account = AccountManager.instance;
            UserPreferences prefs = UserPreferences.instance;
            Reply reply = new Reply();

            // A three-character password is refused, and the reply text is expected to be the
            // field name followed by the rule.
            account.SignUp("kid@example.com", "123", reply.Handler);
            Assert.False(reply.Wait());
            Assert.Equal("password min 6", reply.text);
            account.SignUp("kid@example.com", "secret1", reply.Handler);
            Assert.True(reply.Wait());
            Assert.True(prefs.isSignedIn);
            Assert.Equal("kid@example.com", scene.User.email);
            // A fresh sign-up is expected to leave the server account holding 30 coins.
            Assert.Equal(30, scene.User.coins);

            bool? loggedOut = null;
            // Logout reports through an Action<bool>, not the (text, success) shape that Reply
            // catches, so the result is caught in a nullable and waited for with Scene.Run.
            account.Logout(success => loggedOut = success);
            Assert.True(Scene.Run(() => loggedOut != null));
            Assert.True(loggedOut);
            Assert.False(prefs.isSignedIn);
            Assert.Null(scene.User.email);
            Assert.StartsWith("2@-", prefs.UserID);

            // Both fields fail here, and the two messages are expected to be joined by a newline
            // with the email error first.
            account.SignUp("kid@example.com", "1", reply.Handler);
            Assert.False(reply.Wait());
            Assert.Equal("email taken\npassword min 6", reply.text);
            account.SignIn("kid@example.com", "wrong", reply.Handler);
            Assert.False(reply.Wait());
            Assert.Equal("password wrong", reply.text);
            account.SignIn("kid@example.com", "secret1", reply.Handler);
            Assert.True(reply.Wait());
            Assert.True(prefs.isSignedIn);
            Assert.StartsWith("1@-", prefs.UserID);
        }

        [Fact]
        public void SocialSignInFindsTheSameAccountAgainAndReportsCodeWithoutFields()
        {
            using Scene scene = new Scene();
            Assert.True(scene.Started());
            AccountManager account = AccountManager.instance;
            Reply reply = new Reply();

            // Signs in with a social id, a name and an email; the server account is expected to
            // record the social id.
            account.SocialSignIn("facebook", "fb-42", "Kid", "kid@example.com", reply.Handler);
            Assert.True(reply.Wait());
            string userId = UserPreferences.instance.UserID;
            Assert.True(UserPreferences.instance.isSignedWithSocialNetwork);
            Assert.Equal("fb-42", scene.User.socialId);
            // The second call gives only the network and the id, through named arguments, and must
            // land on the same account, so the UserID must not change.
            account.SocialSignIn("facebook", "fb-42", onComplete: reply.Handler);
            Assert.True(reply.Wait());
            Assert.Equal(userId, UserPreferences.instance.UserID);

            // An empty social id is expected to fail with the bare status code 400 as text, with
            // no field messages.
            account.SocialSignIn("facebook", string.Empty, onComplete: reply.Handler);
            Assert.False(reply.Wait());
            Assert.Equal("400", reply.text);
        }

        [Fact]
        public void ForgotPasswordChangeEmailAndChangePassword()
        {
            using Scene scene = new Scene();
            Assert.True(scene.Started());
            AccountManager account = AccountManager.instance;
            Reply reply = new Reply();
            account.SignUp("kid@example.com", "secret1", reply.Handler);
            Assert.True(reply.Wait());

            // An email unknown to the server fails with email not found.
            account.ForgotPassword("nobody@example.com", reply.Handler);
            Assert.False(reply.Wait());
            Assert.Equal("email not found", reply.text);
            account.ForgotPassword("kid@example.com", reply.Handler);
            Assert.True(reply.Wait());

            account.ChangeEmail("new@example.com", "wrong", reply.Handler);
            Assert.False(reply.Wait());
            Assert.Equal("password wrong", reply.text);
            account.ChangeEmail("new@example.com", "secret1", reply.Handler);
            Assert.True(reply.Wait());
            // A successful email change must update both the locally stored email and the server
            // record.
            Assert.Equal("new@example.com", UserPreferences.instance.UserEmail);
            Assert.Equal("new@example.com", scene.User.email);

            // The rule message names the new_password field, so the error text depends on which
            // argument broke the rule.
            account.ChangePassword("secret1", "abc", reply.Handler);
            Assert.False(reply.Wait());
            Assert.Equal("new_password min 6", reply.text);
            account.ChangePassword("secret1", "secret2", reply.Handler);
            Assert.True(reply.Wait());
            Assert.Equal("secret2", scene.User.password);
        }

        [Fact]
        public void BookLinkFavoriteAndRate()
        {
            using Scene scene = new Scene();
            Assert.True(scene.Started());
            AccountManager account = AccountManager.instance;
            Reply reply = new Reply();

            // Book 101 is expected to be available to a new account, and its reply text is the raw
            // JSON holding the server url plus /books/101; book 201 is refused until bought
            // (StoreTests buys it with coins).
            account.GetBookLink("101", reply.Handler);
            Assert.True(reply.Wait());
            Assert.Equal("{\"url\":\"" + scene.server.Url + "/books/101\"}", reply.text);
            account.GetBookLink("201", reply.Handler);
            Assert.False(reply.Wait());
            Assert.Equal("book not purchased", reply.text);

            account.SetFavorite("101", true, reply.Handler);
            Assert.True(reply.Wait());
            Assert.Contains("101", scene.User.favorites);
            // An unknown book id is expected to fail with empty text.
            account.SetFavorite("999", true, reply.Handler);
            Assert.False(reply.Wait());
            Assert.Equal(string.Empty, reply.text);

            // RateBook takes no callback, so the test waits until the server has a rating; 4.6 is
            // expected to arrive as 4, cut down to a whole number rather than rounded.
            UserPreferences.instance.RateBook("101", 4.6f);
            Assert.True(Scene.Run(() => scene.User.ratings.ContainsKey("101")));
            Assert.Equal(4f, scene.User.ratings["101"]);
        }
    }
}
