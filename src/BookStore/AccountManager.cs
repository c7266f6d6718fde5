/*
 * Talks to the bookstore server through batched JSON-RPC 2.0 calls and keeps the account state in
 * UserPreferences in step with the replies. Most public actions build a Hashtable of params and
 * start SendDataRequest as a coroutine. That coroutine waits until Initialize sets the url and,
 * when asked, until a user key exists, then posts the encoded batch and hands the decoded reply to
 * a callback. Register, sign in, sign up and social sign in store the returned user key and ID,
 * and most then refresh books, server time and versions through GetAllData. A SyncEvents coroutine
 * started in OnEnable uploads queued events in the background, and the rate-prompt properties
 * decide when the rating popup may appear.
 */
using System.Collections;
using System.Collections.Generic;
using BookStore.UI;
using I2.Loc;
using M4;
using BookStore.M5A;
using UnityEngine;
using M5;
using M5C;

namespace BookStore
{
    public class AccountManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the AccountManager that woke last; other code reaches the account calls
        /// through it.
        /// </summary>
        public static AccountManager instance;

        #region private variables
        /// <summary>
        /// Base endpoint, empty until Initialize builds it from ScenesManager's Url plus
        /// "/api/bookstore". SendDataRequest waits every frame while it is empty, then posts to it
        /// with ".bor" appended.
        /// </summary>
        private string url;
        /// <summary>
        /// Copied from ScenesManager in Initialize and sent as "store" with most requests.
        /// </summary>
        private string storeName;
        /// <summary>
        /// JSON-RPC request id counter shared by all batches. SendDataRequest pre-increments it
        /// once per method, so the first request ever gets 1. GetAllData relies on the ids within
        /// one batch being consecutive.
        /// </summary>
        private int id;
        #endregion


        /// <summary>
        /// LoadVersions on this is called after each successful account flow, once data has been
        /// refreshed.
        /// </summary>
        public AppVersions appVersions = new AppVersions();

        /// <summary>
        /// Set in Awake to "android" or "ios", and to "ios" on any other runtime. It is sent as
        /// "platform" and used as the key into the server's version table in GetAllData.
        /// </summary>
        public string platform;
        public UserPreferences userPreferences;

        /// <summary>
        /// Sent as the X-AccessKey header on every request.
        /// </summary>
        private string mobile_access_key = "YOUR_MOBILE_ACCESS_KEY";

        /// <summary>
        /// Seconds, measured with Time.time, that SendDataRequest waits before treating an
        /// unfinished request as a connection error.
        /// </summary>
        private float timeout = 10f;

        /// <summary>
        /// Validates an in-app purchase with the server and reports (valid, checked, receiptId,
        /// error). Without byCoins both a receipt and a key are required. With byCoins only the key
        /// is sent, so an empty receipt is accepted.
        /// </summary>
        public void CheckReceipt(string receipt, string inapp_key, System.Action<bool, bool, int, string> onComplete, bool getAllData = true, bool byCoins = false)
        {
            if ((string.IsNullOrEmpty(receipt) || string.IsNullOrEmpty(inapp_key)) && !byCoins)  // пришёл null - не пришла строка receipt
            {
                onComplete?.Invoke(false, false, -1, "receipt is null");  // вернуть ошибку
                return;
            }

            // A key already marked checked locally is answered from the cached purchase state with
            // receiptId 1 and no request.
            if (ScenesManager.instance.data.GetIsChecked(inapp_key))
            {
                onComplete?.Invoke(ScenesManager.instance.data.GetIsPurchased(inapp_key), true, 1, "inapp already checked");
                return;
            }

            Hashtable param = new Hashtable();

            // Coin purchases send no receipt, so the server judges them by the purchasable key
            // alone.
            if (receipt != null && !byCoins)
                param.Add("receipt", receipt);

            NDebug.Log("purchasable:\n" + inapp_key);
            param.Add("purchasable", inapp_key);

            // This local shadows the platform field and uses store names instead. On Android the
            // Billing flag chooses between two store names, and iOS and every other runtime use
            // "appstore".
            var platform = "appstore";
            if (Application.platform == RuntimePlatform.Android)
                platform = Billing.instance.isAmazon ? "amazon" : "googleplay";
            else if (Application.platform == RuntimePlatform.IPhonePlayer)
                platform = "appstore";
            param.Add("platform", platform);

            // Sent with the user key, so SendDataRequest holds the request until a key exists.
            StartCoroutine(SendDataRequest(new string[] { "purchases/purchase" }, new Hashtable[] { param }, true, objectData =>
            {
                Hashtable data = objectData as Hashtable;
                // Here the error entry is read as a plain string and passed on as the message,
                // unlike the account calls, which read it as a Hashtable.
                if (data.ContainsKey("error"))
                {
                    var errorMessage = data.Get<string>("error");
                    onComplete?.Invoke(false, false, -1, errorMessage);
                }
                else
                {
                    Hashtable resultPurchaseRequest = data["result"] as Hashtable;
                    bool isValid = resultPurchaseRequest.Get<bool>("valid");
                    bool isChecked = resultPurchaseRequest.Get<bool>("checked");

                    // Only a checked receipt updates the stored purchase flag; an unchecked reply
                    // leaves any earlier cached value as it is.
                    if (isChecked)
                    {
                        ScenesManager.instance.data.SetIsPurchased(inapp_key, isValid);
                    }

                    int receiptId = resultPurchaseRequest.GetInt("receipt_id");


                    // With getAllData the refresh runs first, so books and subscriptions are
                    // reloaded before the caller is told. The refresh's own success flag is
                    // ignored.
                    if (getAllData)
                        GetAllData((bool success) =>
                        {
                            onComplete?.Invoke(isValid, isChecked, receiptId, null);
                        });
                    else
                        onComplete?.Invoke(isValid, isChecked, receiptId, null);
                }

            }, error =>
            {
                onComplete?.Invoke(false, false, -1, error);
            }));
        }
        /// <summary>
        /// Asks for a link to a book in this store. It reports the JSON text of the result with
        /// true, or a string with false. That string is "connection_error" when the reply does not
        /// decode to a Hashtable or the request fails; otherwise it is the parsed error text.
        /// </summary>
        public void GetBookLink(string bookId, System.Action<string, bool> onComplete)
        {
            var parameters = new Hashtable();
            parameters.Add("book", bookId);
            parameters.Add("store", storeName);

            StartCoroutine(SendDataRequest(new string[] { "book/get_link" }, new Hashtable[] { parameters }, true, objectData =>
            {
                Hashtable data = objectData as Hashtable;
                if (data == null)
                {
                    onComplete?.Invoke("connection_error", false);
                    return;
                }
                if (data.ContainsKey("error"))
                {
                    // Falls back to parsing the error table itself when it has no data entry, so a
                    // bare "message" key still yields text.
                    Hashtable error = data["error"] as Hashtable;
                    Hashtable resultError = error["data"] as Hashtable;
                    onComplete?.Invoke(ParseErrorHash(resultError ?? error), false);
                }
                else
                {
                    Hashtable result = data["result"] as Hashtable;
                    onComplete?.Invoke(JSON.JsonEncode(result), true);
                }
            }, error =>
            {
                onComplete?.Invoke(error, false);
            }));
        }

        /// <summary>
        /// Sends one five-method batch and applies each answer according to its position in the
        /// batch. onComplete(true) means a batch list came back, even if some entries carried
        /// errors, which are only logged. false means no list came back or the request failed.
        /// </summary>
        public void GetAllData(System.Action<bool> onComplete)
        {
            // Ids come from SendDataRequest as ++id, and capturing the counter here lets each
            // reply be matched to its method. With id at 10, book/all gets 11, server_time 12,
            // subscriptions 13, free_books 14 and versions 15.
            var idBeforeBatch = id;

            // Only book/all gets params: the last server sync time as timestamp. The other four
            // entries are null and go out with empty params.
            StartCoroutine(SendDataRequest(new string[] { "book/all", "misc/server_time", "purchases/subscriptions", "book/free_books", "misc/versions" }, new Hashtable[] { new Hashtable().AddValue("timestamp", userPreferences.ServerSyncTime), null, null, null, null }, true, objectData =>
            {
                ArrayList requestList = objectData as ArrayList;
                if (requestList != null)
                {
                    for (int i = 0; i < requestList.Count; i++)
                    {
                        Hashtable data = requestList[i] as Hashtable;
                        int dataId = data.GetInt("id");

                        if (data.ContainsKey("error"))
                        {
                            Hashtable errorList = data["error"] as Hashtable;
                            Hashtable errorMessages = errorList["message"] as Hashtable;
                            NDebug.Log("ID: " + dataId + ". Error: " + JSON.JsonEncode(errorMessages));
                            continue;
                        }

                        // Offsets 1 and 4, book/all and book/free_books, both return book lists,
                        // and both feed UpdateBooksData.
                        if (dataId == 1 + idBeforeBatch || dataId == 4 + idBeforeBatch)
                        {
                            ArrayList resultsBookList = data["result"] as ArrayList;
                            ScenesManager.instance.data.UpdateBooksData(resultsBookList);
                        }
                        else if (dataId == 2 + idBeforeBatch)
                        {
                            // The server time becomes the new sync timestamp, which the next
                            // GetAllData sends to book/all.
                            int serverTime = data.GetInt("result");
                            userPreferences.ServerSyncTime = serverTime;
                        }
                        else if (dataId == 3 + idBeforeBatch)
                        {
                            // Subscription replies are received but not applied here.
                            continue;
                        }
                        else if (dataId == 5 + idBeforeBatch)
                        {
                            Hashtable versions = data["result"] as Hashtable;
                            // Looks up this build's platform in the version table and defaults to
                            // 1 when it is absent. A number above the stored app version flags an
                            // update and starts the alert. For example, server 42 against local 41
                            // sets NeedToUpdateApp and shows ShowNeedToUpdateAlert, while 41
                            // against 41 clears the flag.
                            var serverVersion = versions.GetInt(platform, 1);
                            NDebug.Log("Server version " + platform + ": " + serverVersion);
                            userPreferences.NeedToUpdateApp = serverVersion > userPreferences.AppVersion;
                            if (serverVersion > userPreferences.AppVersion)
                            {
                                StartCoroutine(ScenesManager.instance.ShowNeedToUpdateAlert());
                            }
                        }
                    }

                    if (onComplete != null)
                        onComplete(true);
                }
                else
                    if (onComplete != null)
                        onComplete(false);
            }, error =>
            {
                if (onComplete != null)
                    onComplete(false);
            }));
        }
       
        /// <summary>
        /// Marks or unmarks a book as a favorite. The optional callback gets the JSON text of the
        /// result with true. On failure it gets false with either the parsed error data, which is
        /// empty when the error has no data table, or the request error.
        /// </summary>
        public void SetFavorite(string bookId, bool favorite, System.Action<string, bool> onComplete = null)
        {
            var parameters = new Hashtable();
            parameters.Add("book", bookId);
            parameters.Add("favorite", favorite);

            StartCoroutine(SendDataRequest(new string[] { "book/favorite" }, new Hashtable[] { parameters }, true, objectData =>
            {
                Hashtable data = objectData as Hashtable;
                if (data.ContainsKey("error"))
                {
                    Hashtable error = data["error"] as Hashtable;
                    Hashtable resultError = error["data"] as Hashtable;
                    if (onComplete != null)
                        onComplete(ParseErrorHash(resultError), false);
                }
                else
                {
                    Hashtable result = data["result"] as Hashtable;
                    if (onComplete != null)
                        onComplete(JSON.JsonEncode(result), true);
                }
            }, error =>
            {
                if (onComplete != null)
                    onComplete(error, false);
            }));
        }

        /// <summary>
        /// Sends a numeric rating for a book. Replies and errors are handled exactly as in
        /// SetFavorite.
        /// </summary>
        public void RateBook(string bookId, float rate, System.Action<string, bool> onComplete)
        {
            var parameters = new Hashtable();
            parameters.Add("book", bookId);
            parameters.Add("rate", rate);

            StartCoroutine(SendDataRequest(new string[] { "book/rate" }, new Hashtable[] { parameters }, true, objectData =>
            {
                Hashtable data = objectData as Hashtable;
                if (data.ContainsKey("error"))
                {
                    Hashtable error = data["error"] as Hashtable;
                    Hashtable resultError = error["data"] as Hashtable;
                    if (onComplete != null)
                        onComplete(ParseErrorHash(resultError), false);
                }
                else
                {
                    Hashtable result = data["result"] as Hashtable;
                    if (onComplete != null)
                        onComplete(JSON.JsonEncode(result), true);
                }
            }, error =>
            {
                if (onComplete != null)
                    onComplete(error, false);
            }));
        }

        #region SyncEvents
        /// <summary>
        /// Phases of the SyncEvents loop: Idle before the first upload, WaitingForServerResponse
        /// while an upload is outstanding, and WaitingForNextRequest after a reply has arrived.
        /// </summary>
        public enum SyncEventsStatus
        {
            Idle,
            WaitingForServerResponse,
            WaitingForNextRequest
        }

        /// <summary>
        /// Starts as Idle, the enum's default, so the first pass with queued events sends at once.
        /// </summary>
        private SyncEventsStatus _syncEventsStatus;
        /// <summary>
        /// Kept so that OnEnable can resume the same loop after OnDisable stopped it, instead of
        /// starting a second loop.
        /// </summary>
        private IEnumerator _currentSyncEventCoroutine;
        /// <summary>
        /// Seconds since the last upload began, summed from Time.deltaTime one frame at a time and
        /// reset on each send.
        /// </summary>
        private float _waitForResponseTimer;
        /// <summary>
        /// Runs for the component's lifetime and uploads the queued sync events in a single
        /// events/bulk call at a time. It first waits frame by frame until a user key exists,
        /// because the upload is sent with that key.
        /// </summary>
        private IEnumerator SyncEvents()
        {
            while (string.IsNullOrEmpty(userPreferences.userKey))
            {
                yield return new WaitForEndOfFrame();
            }

            while (true)
            {
                // After a reply, each pass pauses 2 seconds. The status is not changed afterwards,
                // so while the queue stays empty every pass keeps pausing 2 seconds.
                if (_syncEventsStatus == SyncEventsStatus.WaitingForNextRequest)
                    yield return new WaitForSeconds(2);

                // An upload without a reply holds the loop for up to 15 seconds of frame time,
                // after which it falls through and sends the queue again. The request passes no
                // onError, so a failed upload is retried the same way.
                if (_syncEventsStatus == SyncEventsStatus.WaitingForServerResponse && _waitForResponseTimer < 15)
                {
                    _waitForResponseTimer += Time.deltaTime;
                    yield return new WaitForEndOfFrame();
                    continue;
                }

                // The queue read here is sent as it stands, and the same table is handed to
                // RemoveSyncedEvents when the reply arrives. Nothing is sent when the queue is
                // empty or the device is offline.
                var eventsHash = userPreferences.GetSyncEvents();
                if (eventsHash.Count > 0 && Misc.InternetAvailable())
                {
                    ArrayList eventsList = new ArrayList();
                    foreach (DictionaryEntry syncEvent in eventsHash)
                    {
                        Hashtable bookEvent = syncEvent.Value as Hashtable;
                        eventsList.Add(bookEvent);
                    }

                    Hashtable header = new Hashtable();
                    header.Add("timestamp", userPreferences.UnixTimeNow());
                    header.Add("platform", platform);
                    header.Add("events", eventsList);
                    header.Add("store", storeName);

                    // Any decoded reply counts as success: the sent events are removed and the
                    // loop moves on to its 2-second pause.
                    StartCoroutine(SendDataRequest(new string[] { "events/bulk" }, new Hashtable[] { header }, true, objectData =>
                    {
                        _syncEventsStatus = SyncEventsStatus.WaitingForNextRequest;
                        userPreferences.RemoveSyncedEvents(eventsHash);
                    }, null));
                    _waitForResponseTimer = 0;
                    _syncEventsStatus = SyncEventsStatus.WaitingForServerResponse;
                }
                yield return null;
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// Creates the SyncEvents enumerator only once. Later enables pass the same enumerator to
        /// StartCoroutine, so the loop resumes where OnDisable stopped it.
        /// </summary>
        void OnEnable()
        {
            if (_currentSyncEventCoroutine == null)
                _currentSyncEventCoroutine = this.SyncEvents();

            StartCoroutine(_currentSyncEventCoroutine);
        }

        void OnDisable()
        {
            // Stops the loop but keeps the enumerator, which OnEnable resumes.
            StopCoroutine(_currentSyncEventCoroutine);
        }

        /// <summary>
        /// Polls once a second until the network returns, then runs the full Initialize. Any
        /// onComplete passed to Mobile_Register has already run, when the device went offline.
        /// </summary>
        IEnumerator DelayedInit()
        {
            while (!Misc.InternetAvailable())
            {
                yield return new WaitForSeconds(1.0f);
            }
            // Initialize calls Mobile_Register again when no key is stored, this time online.
            Initialize();
        }

        /// <summary>
        /// Registers this device anonymously and obtains a user key. onComplete runs on success, on
        /// a server error, on a failed request and at once when offline, with no key yet.
        /// </summary>
        public void Mobile_Register(System.Action onComplete = null)
        {
            // Initialize's own callback treats the still-empty key as failure and does not fetch
            // data; the later DelayedInit run does that.
            if (!Misc.InternetAvailable())
            {
                StartCoroutine(DelayedInit());
                if (onComplete != null)
                    onComplete();
                return;
            }

            // Loads the locally kept coins and book lists first, so they can go out with the
            // registration.
            UserDataM4.LoadCoinsBooks();

            var parameters = new Hashtable();
            parameters.Add("store", storeName);
            parameters.Add("platform", platform);
            parameters.Add("deviceid", userPreferences.GetDeviceID());
            parameters.Add("version", AppVersions.CurrentAppVersion.ToString());

            // Sends the unspent balance, never below zero: 50 coins with 20 spent sends 30, and 50
            // with 70 spent sends 0. No coins entry is sent when UserCoins is 0 or less.
            if (UserDataM4.UserCoins > 0)
            {
                parameters.Add("coins", Mathf.Max(0, UserDataM4.UserCoins - UserDataM4.SpentCoins));
            }

            if (UserDataM4.listBooksWithNewID.Count > 0)
            {
                // Copies the new-ID book list into an ArrayList for the request. When the list is
                // non-empty, the UserM4Updated flag is raised and two fixed ids are appended.
                ArrayList bookIds = new ArrayList();
                foreach (string bookId in UserDataM4.listBooksWithNewID)
                {
                    bookIds.Add(bookId);
                }

                if (bookIds.Count > 0)
                {
                    UserPreferences.instance.UserM4Updated = true;
                    bookIds.Add("659");
                    bookIds.Add("661");
                }

                parameters.Add("books", bookIds);
            }

            // Sent without X-UserKey, because this call is what obtains one.
            StartCoroutine(SendDataRequest(new string[] { "user/mobile_register" }, new Hashtable[] { parameters }, false,
            objectData =>
            {
                Hashtable data = objectData as Hashtable;
                // On a missing or error reply the callback still runs, and userKey stays as it
                // was.
                if (data == null || data.ContainsKey("error"))
                {
                    if (onComplete != null)
                        onComplete();
                    return;
                }

                Hashtable result = data["result"] as Hashtable;
                userPreferences.userKey = result["user_key"] as string;
                string user_id = result["user_id"].ToString();

                // The visible user ID is the server id, then "@-", then enough leading key
                // characters to make 9 characters in all. For example, id "42" with key "abcdefgh"
                // takes 7 - 2 = 5 key characters and gives "42@-abcde".
                user_id = user_id + "@-" + userPreferences.userKey.Substring(0, 7 - user_id.Length);
                userPreferences.UserID = user_id;
                // Reset so the next GetAllData sends timestamp 0 rather than a sync time left from
                // an earlier account.
                userPreferences.ServerSyncTime = 0;

                // When the server returns an email, its presence decides whether this device
                // counts as signed in.
                if (result.ContainsKey("email"))
                {
                    userPreferences.UserEmail = result["email"] as string;
                    userPreferences.isSignedIn = !string.IsNullOrEmpty(userPreferences.UserEmail);
                }

                FreeSubscriptionNotification.CheckNotificationStatus();

                if (onComplete != null)
                    onComplete();
            }, error =>
            {

                if (onComplete != null)
                    onComplete();
            }));
        }

        /// <summary>
        /// Clears the sign-in flags before contacting the server, so they stay cleared even when
        /// sign_out fails and onComplete gets false. On a decoded reply the device registers
        /// anonymously again, paid books leave the download queue, all data is refreshed, and that
        /// refresh's result is passed on.
        /// </summary>
        public void Logout(System.Action<bool> onComplete = null)
        {
            userPreferences.isSignedIn = false;
            userPreferences.isSignedWithSocialNetwork = false;

            StartCoroutine(SendDataRequest(new string[] { "user/sign_out" }, null, true, objectData =>
            {
                Mobile_Register(delegate
                {
                    userPreferences.ServerSyncTime = 0;
                    BooksDownloadManager.instance.RemoveFromQueuePaidBooks();

                    GetAllData(success =>
                    {
                        if (onComplete != null)
                            onComplete(success);

                        appVersions.LoadVersions();
                    });
                });

                // Recorded right after Mobile_Register starts, before its reply arrives.
                userPreferences.SetEvent("user/signout", null, null, null);
            }, error =>
            {
                if (onComplete != null)
                    onComplete(false);
            }));
        }

        /// <summary>
        /// Signs in with email and password and sends merge=true. An error reply becomes the parsed
        /// error data or, when there is none, the numeric error code as text. A failed request,
        /// including "connection_error" when offline, becomes the localized time-out text. On
        /// success the callback waits for GetAllData but reports success whatever the refresh
        /// result was.
        /// </summary>
        public void SignIn(string email, string password, System.Action<string, bool> onComplete)
        {
            Hashtable parameters = new Hashtable();
            parameters.Add("email", email);
            parameters.Add("password", password);
            parameters.Add("platform", platform);
            parameters.Add("store", storeName);
            parameters.Add("deviceid", userPreferences.GetDeviceID());
            parameters.Add("merge", true);
            parameters.Add("version", AppVersions.CurrentAppVersion.ToString());

            StartCoroutine(SendDataRequest(new string[] { "user/sign_in" }, new Hashtable[] { parameters }, true, objectData =>
            {
                Hashtable data = objectData as Hashtable;
                if (data == null)
                {
                    onComplete?.Invoke("connection_error", false);
                    return;
                }

                if (data.ContainsKey("error"))
                {
                    Hashtable error = data["error"] as Hashtable;
                    Hashtable resultError = error["data"] as Hashtable;
                    if (resultError != null)
                        onComplete(ParseErrorHash(resultError), false);
                    else
                        onComplete(error.GetInt("code").ToString(), false);
                }
                else
                {
                    Hashtable result = data["result"] as Hashtable;
                    userPreferences.userKey = result["user_key"] as string;
                    string user_id = result["user_id"].ToString();

                    user_id = user_id + "@-" + userPreferences.userKey.Substring(0, 7 - user_id.Length);
                    userPreferences.UserID = user_id;
                    // Unlike Mobile_Register, this marks the user signed in outright and keeps the
                    // email that was typed.
                    userPreferences.isSignedIn = true;
                    userPreferences.UserEmail = email;
                    userPreferences.ServerSyncTime = 0;

                    GetAllData((success) =>
                    {
                        onComplete(string.Empty, true);
                        appVersions.LoadVersions();
                    });

                    userPreferences.SetEvent("user/signin");
                }
            }, error =>
            {
                onComplete(I2.Loc.LocalizationManager.GetTermTranslation("error_request_time_out"), false);
            }));
        }

        /// <summary>
        /// Creates an email account with the same flow as SignIn but without merge. An error
        /// without a data table yields an empty message, because ParseErrorHash returns empty on
        /// null.
        /// </summary>
        public void SignUp(string email, string password, System.Action<string, bool> onComplete)
        {
            Hashtable parameters = new Hashtable();
            parameters.Add("email", email);
            parameters.Add("password", password);
            parameters.Add("platform", platform);
            parameters.Add("store", storeName);
            parameters.Add("deviceid", userPreferences.GetDeviceID());
            parameters.Add("version", AppVersions.CurrentAppVersion.ToString());

            StartCoroutine(SendDataRequest(new string[] { "user/register" }, new Hashtable[] { parameters }, true, objectData =>
            {
                Hashtable data = objectData as Hashtable;
                if (data == null)
                {
                    onComplete?.Invoke("connection_error", false);
                    return;
                }

                if (data.ContainsKey("error"))
                {
                    Hashtable error = data["error"] as Hashtable;
                    Hashtable resultError = error["data"] as Hashtable;
                    onComplete(ParseErrorHash(resultError), false);
                }
                else
                {
                    Hashtable result = data["result"] as Hashtable;
                    userPreferences.userKey = result["user_key"] as string;
                    string user_id = result["user_id"].ToString();

                    user_id = user_id + "@-" + userPreferences.userKey.Substring(0, 7 - user_id.Length);
                    userPreferences.UserID = user_id;
                    userPreferences.isSignedIn = true;
                    userPreferences.ServerSyncTime = 0;
                    userPreferences.UserEmail = email;

                    GetAllData((success) =>
                    {
                        onComplete(string.Empty, true);
                        appVersions.LoadVersions();
                    });

                    userPreferences.SetEvent("user/signup");
                }
            }, error =>
            {
                onComplete(I2.Loc.LocalizationManager.GetTermTranslation("error_request_time_out"), false);
            }));
        }

        /// <summary>
        /// Asks the server to start a password reset for the email. Success reports an empty string
        /// with true and changes no local state.
        /// </summary>
        public void ForgotPassword(string email, System.Action<string, bool> onComplete)
        {
            Hashtable parameters = new Hashtable();
            parameters.Add("email", email);
            parameters.Add("store", storeName);
            parameters.Add("platform", platform);
            parameters.Add("deviceid", userPreferences.GetDeviceID());

            StartCoroutine(SendDataRequest(new string[] { "user/forgot_password" }, new Hashtable[] { parameters }, true, objectData =>
            {
                Hashtable data = objectData as Hashtable;
                if (data == null)
                {
                    onComplete?.Invoke("connection_error", false);
                    return;
                }
                if (data.ContainsKey("error"))
                {
                    Hashtable error = data["error"] as Hashtable;
                    Hashtable resultError = error["data"] as Hashtable;
                    onComplete(ParseErrorHash(resultError), false);
                }
                else
                {
                    onComplete(string.Empty, true);
                }
            }, error =>
            {
                onComplete(I2.Loc.LocalizationManager.GetTermTranslation("error_request_time_out"), false);
            }));
        }


        /// <summary>
        /// Changes the account email after the server checks the password. The stored email is
        /// replaced only after a success reply.
        /// </summary>
        public void ChangeEmail(string new_email, string password, System.Action<string, bool> onComplete)
        {

            Hashtable parameters = new Hashtable();
            parameters.Add("new_email", new_email);
            parameters.Add("platform", platform);
            parameters.Add("password", password);

            StartCoroutine(SendDataRequest(new string[] { "user/change_email" }, new Hashtable[] { parameters }, true, objectData =>
            {
                Hashtable data = objectData as Hashtable;
                if (data == null)
                {
                    onComplete?.Invoke("connection_error", false);
                    return;
                }
                if (data.ContainsKey("error"))
                {
                    Hashtable error = data["error"] as Hashtable;
                    Hashtable resultError = error["data"] as Hashtable;
                    onComplete(ParseErrorHash(resultError), false);
                }
                else
                {
                    userPreferences.UserEmail = new_email;
                    onComplete(string.Empty, true);
                }
            }, error =>
            {
                onComplete(I2.Loc.LocalizationManager.GetTermTranslation("error_request_time_out"), false);
            }));
        }
        /// <summary>
        /// Changes the password on the server; on success only the callback runs, and no local
        /// state changes.
        /// </summary>
        public void ChangePassword(string password, string new_password, System.Action<string, bool> onComplete)
        {
            Hashtable parameters = new Hashtable();
            parameters.Add("password", password);
            parameters.Add("platform", platform);
            parameters.Add("new_password", new_password);

            StartCoroutine(SendDataRequest(new string[] { "user/change_password" }, new Hashtable[] { parameters }, true, objectData =>
            {
                Hashtable data = objectData as Hashtable;
                if (data == null)
                {
                    onComplete?.Invoke("connection_error", false);
                    return;
                }

                if (data.ContainsKey("error"))
                {
                    Hashtable error = data["error"] as Hashtable;
                    Hashtable resultError = error["data"] as Hashtable;
                    onComplete(ParseErrorHash(resultError), false);
                }
                else
                {
                    onComplete(string.Empty, true);
                }
            }, error =>
            {
                onComplete(I2.Loc.LocalizationManager.GetTermTranslation("error_request_time_out"), false);
            }));
        }

        /// <summary>
        /// Signs in with a social network id. Name and email are sent only when non-empty. On
        /// success it stores the key and ID as SignIn does and sets both sign-in flags, but leaves
        /// the stored email untouched. It also logs an event carrying the service and the social
        /// id.
        /// </summary>
        public void SocialSignIn(string service, string socialID, string name = null, string email = null, System.Action<string, bool> onComplete = null)
        {
            Hashtable parameters = new Hashtable();
            parameters.Add("service", service);
            parameters.Add("socialid", socialID);
            parameters.Add("platform", platform);
            if (!string.IsNullOrEmpty(email))
                parameters.Add("email", email);
            if (!string.IsNullOrEmpty(name))
                parameters.Add("name", name);
            parameters.Add("store", storeName);
            parameters.Add("deviceid", userPreferences.GetDeviceID());

            StartCoroutine(SendDataRequest(new string[] { "user/mobile_social_sign_in" }, new Hashtable[] { parameters }, true, objectData =>
            {
                Hashtable data = objectData as Hashtable;
                if (data == null)
                {
                    onComplete?.Invoke("connection_error", false);
                    return;
                }
                if (data.ContainsKey("error"))
                {
                    Hashtable error = data["error"] as Hashtable;
                    Hashtable resultError = error["data"] as Hashtable;
                    if (resultError != null)
                        onComplete(ParseErrorHash(resultError), false);
                    else
                        onComplete(error.GetInt("code").ToString(), false);
                }
                else
                {
                    Hashtable result = data["result"] as Hashtable;
                    userPreferences.userKey = result["user_key"] as string;
                    string user_id = result["user_id"].ToString();

                    user_id = user_id + "@-" + userPreferences.userKey.Substring(0, 7 - user_id.Length);
                    userPreferences.UserID = user_id;
                    userPreferences.isSignedWithSocialNetwork = true;
                    userPreferences.isSignedIn = true;
                    userPreferences.ServerSyncTime = 0;
                    GetAllData((success) =>
                    {
                        onComplete(string.Empty, true);
                        appVersions.LoadVersions();
                    });
                    userPreferences.SetEvent("user/social_signin", null, null, null, new Hashtable().AddValues("service", service, "socialid", socialID));
                }
            }, error =>
            {
                onComplete(I2.Loc.LocalizationManager.GetTermTranslation("error_request_time_out"), false);
            }));
        }
        #endregion

        #region system methods
        // Use this for initialization
        void Awake()
        {
            // instance and platform are set in Awake, so they are ready before any Start code
            // runs. platform stays "ios" on every runtime other than Android.
            instance = this;
            platform = "ios";
            switch (Application.platform)
            {
                case RuntimePlatform.Android:
                    platform = "android";
                    break;
                case RuntimePlatform.IPhonePlayer:
                    platform = "ios";
                    break;
            }
        }

        /// <summary>
        /// Must run before any request can go out, because setting url releases every
        /// SendDataRequest coroutine waiting on it. With no stored key it registers first and
        /// reports false if the key is still empty afterwards. Otherwise it refreshes through
        /// GetAllData, reports that result, and then reloads app versions.
        /// </summary>
        public void Initialize(System.Action<bool> onComplete = null)
        {
            url = ScenesManager.instance.Url + "/api/bookstore";

            storeName = ScenesManager.instance.storeName;

            // Logs only whether a key is stored, not the key itself.
            NDebug.Log("userKey : " + (string.IsNullOrEmpty(userPreferences.userKey) ? "empty" : "set"));
            if (string.IsNullOrEmpty(userPreferences.userKey))
            {
                Mobile_Register(() =>
                {
                    NDebug.Log("userPreferences.userKey: " + (string.IsNullOrEmpty(userPreferences.userKey) ? "empty" : "set"));
                    if (string.IsNullOrEmpty(userPreferences.userKey))
                    {
                        if (onComplete != null)
                            onComplete(false);
                    }
                    else
                    {
                        GetAllData((success) =>
                        {
                            if (onComplete != null)
                                onComplete(success);

                            appVersions.LoadVersions();
                        });
                    }
                });
            }
            else
            {
                NDebug.Log("userKey", "set");
                NDebug.Log("UserID", userPreferences.UserID);
                GetAllData((success) =>
                {
                    if (onComplete != null)
                        onComplete(success);

                    appVersions.LoadVersions();
                });
            }
        }
        #endregion

        #region Web Request
        /// <summary>
        /// Sends method[i] with param[i] as one JSON-RPC 2.0 batch, and a missing or null param
        /// entry means empty params. Offline it reports "connection_error" before waiting for any
        /// key. With withUser_key it waits frame by frame until a key exists before building the
        /// batch.
        /// </summary>
        IEnumerator SendDataRequest(string[] method, Hashtable[] param = null, bool withUser_key = false, System.Action<object> onComplete = null, System.Action<string> onError = null)
        {
            while (string.IsNullOrEmpty(url))
                yield return new WaitForEndOfFrame();

            if (!Misc.InternetAvailable())
            {
                if (onError != null)
                {
                    onError("connection_error");
                }
                yield break;
            }


            if (withUser_key)
                while (string.IsNullOrEmpty(userPreferences.userKey))
                    yield return new WaitForEndOfFrame();

            ArrayList requestList = new ArrayList();
            string methodsList = string.Empty;

            for (int i = 0; i < method.Length; i++)
            {
                var request = new Hashtable();
                var parameters = new Hashtable();

                if (param != null && param.Length > i && param[i] != null)
                    foreach (DictionaryEntry p in param[i])
                        parameters.Add(p.Key, p.Value);

                request.Add("params", parameters);
                request.Add("jsonrpc", "2.0");
                // Each entry takes the next id from the shared counter, so a batch of n methods
                // uses n consecutive ids.
                request.Add("id", ++id);

                methodsList = methodsList + method[i] + ", ";
                request.Add("method", method[i]);
                requestList.Add(request);
            }

            // Headers carry the access key, the user's language and, for keyed calls, the user
            // key.
            Dictionary<string, string> header = new Dictionary<string, string>();
            header.Add("X-AccessKey", mobile_access_key);
            header.Add("X-Accept-Language", userPreferences.Language);

            if (withUser_key)
                header.Add("X-UserKey", userPreferences.userKey);

            NDebug.Log("Send: " + methodsList);

            float startTime = Time.time;
            // The body is BOR.Encode of the request list, posted to url + ".bor". Because post
            // data is given, WWW sends a POST.
            WWW www = new WWW(url + ".bor", BOR.Encode(requestList), header);

            // Polls every frame until the download finishes or timeout seconds of Time.time have
            // passed. For example, a request started at 3.0 that is still running at 13.0 is
            // treated as failed.
            while (Time.time < startTime + timeout && www.isDone == false)
                yield return null;

            // A timeout and a transport error both become "connection_error". Server-side errors
            // arrive through onComplete inside the decoded reply.
            if (www.error != null || !www.isDone)
            {
                NDebug.Log(methodsList + " / Error: " + www.error);
                if (onError != null)
                {
                    onError("connection_error");
                }
            }
            else
            {
                NDebug.Log(methodsList + " / SendDataRequest_result received");
                if (onComplete != null)
                    onComplete(BOR.Decode(www.bytes));
            }

            // Reached on success, on error and on timeout, so the WWW is disposed on every path
            // that sent a request.
            www.Dispose();
        }

        /// <summary>
        /// URL-escapes a string and turns null or empty into an empty string.
        /// </summary>
        string EscapeURL(string url)
        {
            return string.IsNullOrEmpty(url) ? string.Empty : WWW.EscapeURL(url);
        }

        public bool IsValidEmail(string email)
        {
            string patternStrict = @"(?i)^[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])$";
            return email != null && System.Text.RegularExpressions.Regex.IsMatch(email, patternStrict);
        }

        string ParseErrorHash(Hashtable hash)
        {
            if (hash == null)
                return string.Empty;

            string errorText = string.Empty;

            string[] validKeys = { "email", "new_email", "password", "new_password", "locale", "login", "verification_key", "message" };
            foreach (string validKey in validKeys)
                if (hash.ContainsKey(validKey))
                {
                    object o = hash[validKey];
                    if (validKey != "message")
                        errorText = errorText + "\n" + validKey + " ";

                    // Only plain strings and lists add text. A list needs at least two items: the
                    // first is a format whose %s becomes {0}, and the second is the value filled
                    // in. A one-item list leaves only the key name.
                    if (o.GetType() == typeof(string))
                        errorText = errorText + (string)o;
                    else if (o.GetType() == typeof(ArrayList))
                    {
                        ArrayList a = o as ArrayList;
                        if (a.Count > 1)
                            errorText = errorText + string.Format((a[0] as string).Replace("%s", "{0}"), a[1]);
                    }
                }

            // Trim drops the newline that begins the first keyed entry.
            errorText = errorText.Trim();

            return errorText;
        }

        /// <summary>
        /// Reads the account's coin count from user/info. A result without a coins entry counts as
        /// 0, and a failed request reports 0 with false and the error text.
        /// </summary>
        public void GetCoinsCount(System.Action<int, bool, string> onComplete)
        {
            StartCoroutine(SendDataRequest(new string[] { "user/info" }, null, true, (objectData) =>
            {
                var map = objectData as Hashtable;
                if (map != null && map.ContainsKey("result"))
                {
                    var result = map["result"] as Hashtable;
                    var coinsCount = result.Get("coins", 0);
                    onComplete?.Invoke(coinsCount, true, string.Empty);
                }
                else
                {
                    // A reply without a result reports failure, with 0 coins.
                    onComplete?.Invoke(0, false, string.Empty);
                }
            },
                (error) =>
            {
                onComplete?.Invoke(0, false, error);
                NDebug.Log("error : " + error);
            }));
        }

        /// <summary>
        /// Lets other classes run a request on this component's coroutines, with SendDataRequest's
        /// rules for params, keys and errors.
        /// </summary>
        public void SendDataRequestToServer(string[] method, Hashtable[] param = null, bool withUser_key = false, System.Action<object> onComplete = null, System.Action<string> onError = null)
        {
            StartCoroutine(SendDataRequest(method, param, withUser_key, onComplete, onError));
        }

        /// <summary>
        /// Reports a rate-us event for this device without the user key and only logs the reply or
        /// the error.
        /// </summary>
        void CreateRate()
        {
            var parameters = new Hashtable();
            parameters.Add("platform", platform);
            parameters.Add("store", storeName);
            parameters.Add("deviceid", userPreferences.GetDeviceID());
            StartCoroutine(SendDataRequest(new string[] { "rateus/create" }, new Hashtable[] { parameters }, false,
                objectData =>
                {
                    NDebug.Log(JSON.JsonEncode(objectData));
                }, error =>
        {
            NDebug.Log(error);
        }));
        }

        /// <summary>
        /// Fetches this device's rate-us history without the user key and passes on the result
        /// list. A null reply or a failed request passes null.
        /// </summary>
        void GetRateHistory(System.Action<ArrayList> onComplete = null)
        {
            var parameters = new Hashtable();
            parameters.Add("platform", platform);
            parameters.Add("store", storeName);
            parameters.Add("deviceid", userPreferences.GetDeviceID());
            StartCoroutine(SendDataRequest(new string[] { "rateus/history" }, new Hashtable[] { parameters }, false,
                objectData =>
                {
                    if (objectData != null)
                    {
                        var list = (objectData as Hashtable).Get<ArrayList>("result");
                        onComplete?.Invoke(list);
                    }
                    else
                    {
                        onComplete?.Invoke(null);
                    }
                }, error =>
        {
            NDebug.Log(error);
            onComplete?.Invoke(null);
        }));
        }


        /// <summary>
        /// First rating-prompt gate, whose stored flag key includes the current app version, so
        /// each new version starts eligible again. iOS needs more than one book read overall;
        /// Android needs more than one book in this session and a session count above 1. Both need
        /// the app started from a book, and other platforms never qualify.
        /// </summary>
        bool canShowFirstRate
        {
            get
            {
                if (Application.platform == RuntimePlatform.IPhonePlayer)
                    return userPreferences.prefs.Get("show_native_first_rate_" + AppVersions.CurrentAppVersion, true) && userPreferences.BooksReadCount > 1 && userPreferences.isStartFromBook;
                else if (Application.platform == RuntimePlatform.Android)
                    return userPreferences.prefs.Get("show_native_first_rate_" + AppVersions.CurrentAppVersion, true) && userPreferences.booksReadCountInSession > 1 && userPreferences.isStartFromBook && userPreferences.Session > 1;
                else
                    return false;
            }
            set
            {
                userPreferences.prefs.Set("show_native_first_rate_" + AppVersions.CurrentAppVersion, value);
            }
        }

        /// <summary>
        /// Second gate, the same on all platforms: a buying user who has spent purchased coins and
        /// started from a book. Its flag is not tied to the app version, so once cleared it stays
        /// cleared.
        /// </summary>
        bool canShowSecondRate
        {
            get
            {
                return userPreferences.prefs.Get("show_native_second_rate", true) && userPreferences.IsBuyingUser && userPreferences.IsSpendPurchasedCoins && userPreferences.isStartFromBook;
            }
            set
            {
                userPreferences.prefs.Set("show_native_second_rate", value);
            }
        }

        /// <summary>
        /// Third gate: more than 14 sessions on iOS or more than 15 on Android, plus a start from a
        /// book. Other platforms never qualify.
        /// </summary>
        bool canShowThirdRate
        {
            get
            {
                if (Application.platform == RuntimePlatform.IPhonePlayer)
                    return userPreferences.prefs.Get("show_native_third_rate", true) && userPreferences.Session > 14 && userPreferences.isStartFromBook;
                else if (Application.platform == RuntimePlatform.Android)
                    return userPreferences.prefs.Get("show_native_third_rate", true) && userPreferences.Session > 15 && userPreferences.isStartFromBook;
                else
                    return false;
            }
            set
            {
                userPreferences.prefs.Set("show_native_third_rate", value);
            }
        }

        /// <summary>
        /// Fourth gate, Android only: more than 31 sessions and a start from a book.
        /// </summary>
        bool canShowFourthRate
        {
            get
            {
                if (Application.platform == RuntimePlatform.Android)
                    return userPreferences.prefs.Get("show_native_fourth_rate", true) && userPreferences.Session > 31 && userPreferences.isStartFromBook;
                else
                    return false;
            }
            set
            {
                userPreferences.prefs.Set("show_native_fourth_rate", value);
            }
        }

        /// <summary>
        /// Limits the popup to once per lifetime of this component; nothing here resets it.
        /// </summary>
        bool _isRateShownInSession = false;

        /// <summary>
        /// Shows the rating popup when the app is not yet rated, the user likes it, no popup has
        /// been shown this session, the device is online and at least one gate is open. Each show
        /// also increments rateShowCount.
        /// </summary>
        public void ShowNativeRateInAvailable()
        {
            if (ScenesManager.instance.IsRated())
                return;

            if (!UserPreferences.instance.LikeApp)
                return;

            if (_isRateShownInSession)
                return;

            if (!Misc.InternetAvailable())
                return;

            if (!(canShowFirstRate || canShowSecondRate || canShowThirdRate || canShowFourthRate))
                return;

            WindowsController.instance.ratePopup.Show();

            // One stage is used up per popup: the first open gate, in order. For example, an
            // Android user in session 20 whose first flag is cleared and who is not a buying user
            // fails the second gate. The third flag is then cleared, and the fourth waits for
            // session 32 or later.
            if (canShowFirstRate)
            {
                canShowFirstRate = false;
            }
            else if (canShowSecondRate)
            {
                canShowSecondRate = false;
            }
            else if (canShowThirdRate)
            {
                canShowThirdRate = false;
            }
            else if (canShowFourthRate)
            {
                canShowFourthRate = false;
            }
            _isRateShownInSession = true;
            userPreferences.rateShowCount++;
        }
        #endregion
    }
}
