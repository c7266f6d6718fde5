// Stand-in for the book store's server (a game's server, not rebuilt): an in-memory server on
// 127.0.0.1 that answers the client's JSON-RPC 2.0 batches, BOR-encoded, at POST
// /api/bookstore.bor from its own state, and serves the books' files at GET /books/<id>. Coin
// prices and bonus packs come from the client's Resources/inapps.csv; a store receipt is never
// valid here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

public class StoreServer
{
    public class User
    {
        public int id;
        public string key;
        public string deviceId;
        public string email;
        public string password;
        public string service;
        public string socialId;
        public int coins;
        public readonly HashSet<string> favorites = new HashSet<string>();
        public readonly Dictionary<string, float> ratings = new Dictionary<string, float>();
        public readonly Dictionary<string, int> bonuses = new Dictionary<string, int>();
        public readonly HashSet<string> purchases = new HashSet<string>();
        public readonly Dictionary<string, string> versions = new Dictionary<string, string>();
        public readonly ArrayList events = new ArrayList();

        public bool IsAnonymous
        {
            get { return email == null && service == null; }
        }
    }

    class Book
    {
        public string id;
        public string title;
        public string purchasable;
        public int updated;
    }

    class Bonus
    {
        public string purchasable;
        public bool once;
        public int interval;
    }

    class RpcError : Exception
    {
        public readonly int code;
        public readonly Hashtable data;

        public RpcError(int code, string message, Hashtable data = null) : base(message)
        {
            this.code = code;
            this.data = data;
        }
    }

    public readonly List<User> users = new List<User>();
    readonly Dictionary<string, int> inApps = new Dictionary<string, int>();
    readonly List<Book> books = new List<Book>();
    readonly Dictionary<string, Bonus> bonuses = new Dictionary<string, Bonus>
    {
        { "install", new Bonus { purchasable = "coins_install", once = true } },
        { "register", new Bonus { purchasable = "coins_register", once = true } },
        { "rateonstore", new Bonus { purchasable = "coins_rate", once = true } },
        { "dailybonus", new Bonus { purchasable = "coins_daily", interval = 86400 } },
    };
    readonly int version;
    readonly HttpListener listener = new HttpListener();
    int receipts;

    public string Url { get; }

    public StoreServer(int port, int version)
    {
        this.version = version;
        Url = "http://127.0.0.1:" + port;
        listener.Prefixes.Add(Url + "/");
        foreach (string[] fields in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "Resources", "inapps.csv")).Skip(1).Select(l => l.Split(',')))
            inApps[fields[0]] = int.Parse(fields[1]);
        int updated = Now() - 3600;
        AddBook("101", "The Little Dragon", null, updated);
        AddBook("102", "Bedtime Stories", null, updated);
        AddBook("201", "The Star Garden", "book_star_garden", updated);
        AddBook("202", "Sea Tales", "book_sea_tales", updated);
    }

    void AddBook(string id, string title, string purchasable, int updated)
    {
        books.Add(new Book { id = id, title = title, purchasable = purchasable, updated = updated });
    }

    public void Start()
    {
        listener.Start();
        Task.Run(Listen);
    }

    public void Stop()
    {
        listener.Close();
    }

    static int Now()
    {
        return (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    /// <summary>
    /// One request at a time, so the state needs no lock.
    /// </summary>
    async Task Listen()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            try
            {
                Handle(context);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                context.Response.StatusCode = 500;
            }
            context.Response.Close();
        }
    }

    void Handle(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        string path = request.Url.AbsolutePath;
        byte[] reply;
        if (request.HttpMethod == "POST" && path == "/api/bookstore.bor")
        {
            MemoryStream body = new MemoryStream();
            request.InputStream.CopyTo(body);
            User user = users.FirstOrDefault(u => u.key != null && u.key == request.Headers["X-UserKey"]);
            ArrayList responses = new ArrayList();
            foreach (Hashtable call in (ArrayList)BOR.Decode(body.ToArray()))
                responses.Add(Answer(call, user));
            reply = BOR.Encode(responses.Count == 1 ? responses[0] : responses);
        }
        else
        {
            Book book = books.FirstOrDefault(b => request.HttpMethod == "GET" && path == "/books/" + b.id);
            if (book == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            reply = System.Text.Encoding.UTF8.GetBytes(book.title + "\n");
        }
        context.Response.OutputStream.Write(reply, 0, reply.Length);
    }

    Hashtable Answer(Hashtable call, User user)
    {
        string method = call["method"] as string;
        Hashtable p = call["params"] as Hashtable ?? new Hashtable();
        Hashtable response = new Hashtable { { "jsonrpc", "2.0" }, { "id", call["id"] } };
        Console.WriteLine("store server: " + method);
        try
        {
            if (user == null && method != "user/mobile_register")
                throw new RpcError(401, "unknown user key");
            response["result"] = Call(method, p, user);
        }
        catch (RpcError e)
        {
            Hashtable error = new Hashtable { { "code", e.code }, { "message", e.Message } };
            if (e.data != null)
                error["data"] = e.data;
            response["error"] = error;
        }
        return response;
    }

    object Call(string method, Hashtable p, User user)
    {
        switch (method)
        {
            case "user/mobile_register": return MobileRegister(p);
            case "user/info": return new Hashtable { { "user_id", user.id }, { "coins", user.coins }, { "email", user.email ?? string.Empty } };
            case "user/get_versions": return new ArrayList(user.versions.Select(v => new Hashtable { { "platform", v.Key }, { "version", v.Value } }).ToList());
            case "user/sign_in": return SignIn(p, user);
            case "user/register": return Register(p, user);
            case "user/sign_out": return true;
            case "user/forgot_password": return ForgotPassword(p);
            case "user/change_email": return ChangeEmail(p, user);
            case "user/change_password": return ChangePassword(p, user);
            case "user/mobile_social_sign_in": return SocialSignIn(p);
            case "book/get_link": return GetLink(p, user);
            case "book/all": return BookList(books.Where(b => b.updated > Number(p, "timestamp")));
            case "book/free_books": return BookList(books.Where(b => b.purchasable == null));
            case "book/favorite": return Favorite(p, user);
            case "book/rate": return Rate(p, user);
            case "misc/server_time": return Now();
            case "misc/versions": return new Hashtable { { "ios", version }, { "android", version } };
            case "purchases/subscriptions": return new ArrayList();
            case "purchases/purchase": return Purchase(p, user);
            case "events/bulk": return EventsBulk(p, user);
            case "bonuses/all": return AllBonuses(user);
            case "bonuses/action": return BonusAction(p, user);
            default: throw new RpcError(-32601, "method not found");
        }
    }

    static string Text(Hashtable p, string key)
    {
        return p[key] as string;
    }

    static int Number(Hashtable p, string key)
    {
        return p[key] == null ? 0 : Convert.ToInt32(p[key]);
    }

    static RpcError FieldError(string field, object message)
    {
        return new RpcError(-32602, "invalid params", new Hashtable { { field, message } });
    }

    static Hashtable Identity(User user)
    {
        return new Hashtable { { "user_id", user.id }, { "user_key", user.key } };
    }

    User NewUser()
    {
        User user = new User { id = users.Count + 1, key = Guid.NewGuid().ToString("N") };
        users.Add(user);
        return user;
    }

    static void RecordVersion(Hashtable p, User user)
    {
        if (Text(p, "platform") != null && Text(p, "version") != null)
            user.versions[Text(p, "platform")] = Text(p, "version");
    }

    /// <summary>
    /// The device's anonymous user. The previous generation's coins and books that the client reports
    /// come from a local file that cannot be checked, so they grant nothing.
    /// </summary>
    Hashtable MobileRegister(Hashtable p)
    {
        string deviceId = Text(p, "deviceid");
        User user = users.FirstOrDefault(u => u.IsAnonymous && u.deviceId == deviceId);
        if (user == null)
        {
            user = NewUser();
            user.deviceId = deviceId;
        }
        RecordVersion(p, user);
        Hashtable result = Identity(user);
        result["email"] = user.email ?? string.Empty;
        return result;
    }

    /// <summary>
    /// With merge, the anonymous caller's coins and purchases move to the account.
    /// </summary>
    Hashtable SignIn(Hashtable p, User user)
    {
        User account = users.FirstOrDefault(u => u.email != null && u.email == Text(p, "email"));
        if (account == null)
            throw FieldError("email", "not found");
        if (account.password != Text(p, "password"))
            throw FieldError("password", "wrong");
        if (p["merge"] is true && user != account && user.IsAnonymous)
        {
            account.coins += user.coins;
            user.coins = 0;
            account.purchases.UnionWith(user.purchases);
        }
        RecordVersion(p, account);
        return Identity(account);
    }

    /// <summary>
    /// An anonymous caller becomes the account, keeping its coins and purchases.
    /// </summary>
    Hashtable Register(Hashtable p, User user)
    {
        string email = Text(p, "email");
        string password = Text(p, "password") ?? string.Empty;
        Hashtable errors = new Hashtable();
        if (string.IsNullOrEmpty(email) || users.Any(u => u.email == email))
            errors["email"] = string.IsNullOrEmpty(email) ? "required" : "taken";
        if (password.Length < 6)
            errors["password"] = new ArrayList { "min %s", 6 };
        if (errors.Count > 0)
            throw new RpcError(-32602, "invalid params", errors);
        User account = user.IsAnonymous ? user : NewUser();
        account.email = email;
        account.password = password;
        RecordVersion(p, account);
        return Identity(account);
    }

    object ForgotPassword(Hashtable p)
    {
        if (!users.Any(u => u.email != null && u.email == Text(p, "email")))
            throw FieldError("email", "not found");
        return true;
    }

    object ChangeEmail(Hashtable p, User user)
    {
        if (user.password == null || user.password != Text(p, "password"))
            throw FieldError("password", "wrong");
        if (string.IsNullOrEmpty(Text(p, "new_email")) || users.Any(u => u.email == Text(p, "new_email")))
            throw FieldError("new_email", "taken");
        user.email = Text(p, "new_email");
        return true;
    }

    object ChangePassword(Hashtable p, User user)
    {
        if (user.password == null || user.password != Text(p, "password"))
            throw FieldError("password", "wrong");
        if ((Text(p, "new_password") ?? string.Empty).Length < 6)
            throw FieldError("new_password", new ArrayList { "min %s", 6 });
        user.password = Text(p, "new_password");
        return true;
    }

    Hashtable SocialSignIn(Hashtable p)
    {
        if (string.IsNullOrEmpty(Text(p, "service")) || string.IsNullOrEmpty(Text(p, "socialid")))
            throw new RpcError(400, "service and socialid are required");
        User user = users.FirstOrDefault(u => u.service == Text(p, "service") && u.socialId == Text(p, "socialid"));
        if (user == null)
        {
            user = NewUser();
            user.service = Text(p, "service");
            user.socialId = Text(p, "socialid");
            user.email = Text(p, "email");
        }
        return Identity(user);
    }

    Book FindBook(Hashtable p)
    {
        Book book = books.FirstOrDefault(b => b.id == Convert.ToString(p["book"]));
        if (book == null)
            throw new RpcError(404, "book not found");
        return book;
    }

    Hashtable GetLink(Hashtable p, User user)
    {
        Book book = FindBook(p);
        if (book.purchasable != null && !user.purchases.Contains(book.purchasable))
            throw new RpcError(403, "book not purchased");
        return new Hashtable { { "url", Url + "/books/" + book.id } };
    }

    static ArrayList BookList(IEnumerable<Book> list)
    {
        ArrayList result = new ArrayList();
        foreach (Book book in list)
        {
            Hashtable ht = new Hashtable { { "id", book.id }, { "title", book.title }, { "updated", book.updated } };
            if (book.purchasable != null)
                ht["purchasable"] = book.purchasable;
            result.Add(ht);
        }
        return result;
    }

    Hashtable Favorite(Hashtable p, User user)
    {
        Book book = FindBook(p);
        if (p["favorite"] is true)
            user.favorites.Add(book.id);
        else
            user.favorites.Remove(book.id);
        return new Hashtable { { "book", book.id }, { "favorite", user.favorites.Contains(book.id) } };
    }

    /// <summary>
    /// Answers the book's average rate over all users.
    /// </summary>
    Hashtable Rate(Hashtable p, User user)
    {
        Book book = FindBook(p);
        user.ratings[book.id] = Convert.ToSingle(p["rate"]);
        float average = users.Where(u => u.ratings.ContainsKey(book.id)).Average(u => u.ratings[book.id]);
        return new Hashtable { { "book", book.id }, { "rate", average } };
    }

    /// <summary>
    /// Coins buy a priced in-app; a store receipt is checked and never valid here.
    /// </summary>
    Hashtable Purchase(Hashtable p, User user)
    {
        string purchasable = Text(p, "purchasable");
        if (purchasable == null || !inApps.ContainsKey(purchasable))
            throw new RpcError(404, "unknown purchasable");
        bool valid = false;
        if (p["receipt"] == null)
        {
            if (!user.purchases.Contains(purchasable))
            {
                if (user.coins < inApps[purchasable])
                    throw new RpcError(402, "not enough coins");
                user.coins -= inApps[purchasable];
                user.purchases.Add(purchasable);
            }
            valid = true;
        }
        return new Hashtable { { "valid", valid }, { "checked", true }, { "receipt_id", ++receipts } };
    }

    Hashtable EventsBulk(Hashtable p, User user)
    {
        ArrayList events = p["events"] as ArrayList ?? new ArrayList();
        user.events.AddRange(events);
        return new Hashtable { { "received", events.Count } };
    }

    bool Available(User user, string key)
    {
        if (!user.bonuses.ContainsKey(key))
            return key != "register" || !user.IsAnonymous;
        return !bonuses[key].once && Now() >= user.bonuses[key] + bonuses[key].interval;
    }

    Hashtable AllBonuses(User user)
    {
        Hashtable available = new Hashtable();
        foreach (KeyValuePair<string, Bonus> bonus in bonuses)
            available[bonus.Key] = new ArrayList { new Hashtable { { "once", bonus.Value.once }, { "purchasable", bonus.Value.purchasable }, { "interval", bonus.Value.interval } } };
        Hashtable claimed = new Hashtable();
        foreach (KeyValuePair<string, int> bonus in user.bonuses)
            claimed[bonus.Key] = new Hashtable { { "time", bonus.Value } };
        return new Hashtable { { "available_bonuses", available }, { "user_bonuses", claimed } };
    }

    Hashtable BonusAction(Hashtable p, User user)
    {
        string key = Text(p, "action");
        if (key == null || !bonuses.ContainsKey(key))
            throw new RpcError(404, "unknown bonus");
        if (!Available(user, key))
            throw new RpcError(409, "bonus not available");
        int coins = inApps[bonuses[key].purchasable];
        user.coins += coins;
        user.bonuses[key] = Now();
        return new Hashtable { { key, new Hashtable { { "coins", coins }, { "time", user.bonuses[key] } } } };
    }
}
