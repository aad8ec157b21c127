// Plain stand-in for the game's server (a game's server is not rebuilt): accounts, passwords, tokens, the boot calls,
// sign-up, recovery and email link by a 6-digit code (the mail is an outside service: its text is printed on the log),
// and the entitlements that only a test's own in-process call grants.
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace GameServer;

/// One account: its name, mail, password hash and what it owns.
public sealed partial class Account
{
    public int Id;
    public string Name;
    public string Email;
    public byte[] Salt;
    public byte[] Hash;
    /// Entitlement ids as the client reads them (`class_soulreaper`, `class_awakened`, `vip`).
    public readonly HashSet<string> Owned = new HashSet<string>();
    public DateTimeOffset VipUntil;
    /// The VIP plan that the account subscribes to (`vip_month` ...), or null.
    public string Plan;

    public bool HasPassword => Hash != null;

    public void SetPassword(string password)
    {
        Salt = RandomNumberGenerator.GetBytes(16);
        Hash = Rfc2898DeriveBytes.Pbkdf2(password, Salt, 100_000, HashAlgorithmName.SHA256, 32);
    }

    public bool PasswordIs(string password) => Hash != null && password != null &&
        CryptographicOperations.FixedTimeEquals(Hash, Rfc2898DeriveBytes.Pbkdf2(password, Salt, 100_000, HashAlgorithmName.SHA256, 32));

    /// The client's `UserDto`.
    public object Dto() => new { id = Id, name = Name, email = Email ?? "", google = false, password = HasPassword };
}

public sealed partial class Server
{
    readonly List<Account> accounts = new List<Account>();
    readonly Dictionary<string, Account> tokens = new Dictionary<string, Account>();

    static readonly Regex NameRule = new Regex("^[A-Za-z0-9_]{3,16}$");

    class Cred { public string username; public string password; }
    /// The client's `Online.Body`.
    class Form { public string username; public string email; public string password; public string code; public string id; public string purpose; }

    /// A sign-up waiting for its code, by email (lowercase): the account is made when the code comes back.
    readonly Dictionary<string, (Account account, string code)> signups = new Dictionary<string, (Account, string)>();
    /// Codes sent to prove an email: a password reset (by account id) and an email being linked (by account id).
    readonly Dictionary<int, string> resets = new Dictionary<int, string>();
    readonly Dictionary<int, (string email, string code)> links = new Dictionary<int, (string, string)>();

    static readonly Regex MailRule = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    /// The account by name or email, ignoring case (call under `gate`).
    Account Find(string id) => string.IsNullOrWhiteSpace(id) ? null : accounts.Find(a =>
        string.Equals(a.Name, id.Trim(), StringComparison.OrdinalIgnoreCase) ||
        (a.Email != null && string.Equals(a.Email, id.Trim(), StringComparison.OrdinalIgnoreCase)));

    /// A new session token for the account (call under `gate`).
    string Issue(Account a)
    {
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        tokens[token] = a;
        return token;
    }

    /// Makes a 6-digit code and sends it: the mail service is outside, so its text goes to the log.
    string Mail(string address)
    {
        string code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        Log("mail to " + address + ": code " + code);
        return code;
    }

    /// The address as the client may show it to whoever typed a name: "a***@example.com".
    static string Masked(string email) => email[0] + "***" + email.Substring(email.IndexOf('@'));

    static IResult Fail(string error, string detail, int status = 400) => Reply(new { ok = false, error, detail }, status);

    /// Creates an account (call under `gate`).
    Account Create(string name, string email, string password)
    {
        var a = new Account { Id = accounts.Count + 1, Name = name.Trim(), Email = email };
        if (password != null) a.SetPassword(password);
        accounts.Add(a);
        return a;
    }

    /// Test hook, in-process only (no endpoint or setting reaches it): the account comes to own `item`.
    public void Grant(string name, string item)
    {
        lock (gate) Find(name).Owned.Add(item);
    }

    /// Test hook, in-process only: VIP for the account for `length`, as a subscription to `plan` where one is named.
    public void GrantVip(string name, TimeSpan length, string plan = null)
    {
        lock (gate) { var a = Find(name); a.Owned.Add("vip"); a.VipUntil = DateTimeOffset.UtcNow + length; a.Plan = plan; }
    }

    partial void MapAccounts(WebApplication app)
    {
        MapSeat(app);
        app.MapGet("/api/daily", () => Reply(new { ok = true, date = DateTime.UtcNow.ToString("yyyy-MM-dd") }));
        app.MapGet("/api/auth/config", () => Reply(new { google = false, email = true, country = "" }));

        app.MapGet("/api/auth/lookup", (string id) =>
        {
            id = (id ?? "").Trim();
            bool mail = id.Contains('@');
            bool valid = mail ? id.IndexOf('@') > 0 && id.IndexOf('.', id.IndexOf('@')) > 0 : NameRule.IsMatch(id);
            lock (gate)
            {
                var a = valid ? Find(id) : null;
                return Reply(new { kind = mail ? "email" : "name", name = a?.Name ?? (mail ? "" : id), valid,
                    exists = a != null, google = false, password = a?.HasPassword ?? false, email = a?.Email != null, blocked = false });
            }
        });
        app.MapGet("/api/check", (string name) =>
        {
            name = (name ?? "").Trim();
            lock (gate) return Reply(new { valid = NameRule.IsMatch(name), exists = Find(name) != null, name });
        });

        app.MapPost("/api/register", async (HttpRequest req) =>
        {
            var c = await Body<Cred>(req);
            lock (gate)
            {
                if (!NameRule.IsMatch(c.username ?? ""))
                    return Reply(new { error = "name", detail = "3-16 letters, numbers or _." }, 400);
                if (Find(c.username) != null)
                    return Reply(new { error = "taken", detail = "That name is taken." }, 409);
                if ((c.password ?? "").Length < 8)
                    return Reply(new { error = "password", detail = "At least 8 characters." }, 400);
                var a = Create(c.username, null, c.password);
                return Reply(new { token = Issue(a), user = a.Dto() });
            }
        });
        app.MapPost("/api/login", async (HttpRequest req) =>
        {
            var c = await Body<Cred>(req);
            lock (gate)
            {
                var a = Find(c.username);
                if (a == null || !a.PasswordIs(c.password))
                    return Reply(new { error = "credentials", detail = "Wrong name or password." }, 401);
                return Reply(new { token = Issue(a), user = a.Dto() });
            }
        });

        app.MapPost("/api/auth/signup", async (HttpRequest req) =>
        {
            var f = await Body<Form>(req);
            string name = (f.username ?? "").Trim(), email = (f.email ?? "").Trim();
            lock (gate)
            {
                if (!NameRule.IsMatch(name)) return Fail("name", "3-16 letters, numbers or _.");
                if (Find(name) != null) return Fail("taken", "That name is taken.", 409);
                if (!MailRule.IsMatch(email)) return Fail("email", "That email looks incomplete.");
                if (Find(email) != null) return Fail("email_taken", "That email already has a hero - sign in instead.", 409);
                if ((f.password ?? "").Length < 8) return Fail("password", "At least 8 characters.");
                var a = new Account { Name = name, Email = email };
                a.SetPassword(f.password);
                signups[email.ToLowerInvariant()] = (a, Mail(email));
                return Reply(new { ok = true, verify = true, email });
            }
        });
        app.MapPost("/api/auth/verify", async (HttpRequest req) =>
        {
            var f = await Body<Form>(req);
            string key = (f.email ?? "").Trim().ToLowerInvariant();
            lock (gate)
            {
                if (!signups.TryGetValue(key, out var s) || s.code != (f.code ?? "").Trim())
                    return Fail("code", "Wrong code - check the latest email.");
                if (Find(s.account.Name) != null || Find(s.account.Email) != null)
                    return Fail("taken", "That name is taken.", 409);
                signups.Remove(key);
                s.account.Id = accounts.Count + 1;
                accounts.Add(s.account);
                return Reply(new { ok = true, token = Issue(s.account), user = s.account.Dto() });
            }
        });
        app.MapPost("/api/auth/resend", async (HttpRequest req) =>
        {
            var f = await Body<Form>(req);
            string key = (f.email ?? "").Trim().ToLowerInvariant();
            lock (gate)
            {
                if (f.purpose != "signup" || !signups.TryGetValue(key, out var s))
                    return Fail("not_found", "No sign-up is waiting for that email.", 404);
                signups[key] = (s.account, Mail(s.account.Email));
                return Reply(new { ok = true, email = s.account.Email });
            }
        });
        app.MapPost("/api/auth/forgot", async (HttpRequest req) =>
        {
            var f = await Body<Form>(req);
            lock (gate)
            {
                var a = Find(f.id);
                if (a == null) return Fail("not_found", "No hero goes by that name or email.", 404);
                if (a.Email == null) return Fail("no_email", "No email is linked to that hero.");
                resets[a.Id] = Mail(a.Email);
                return Reply(new { ok = true, email = Masked(a.Email) });
            }
        });
        app.MapPost("/api/auth/reset", async (HttpRequest req) =>
        {
            var f = await Body<Form>(req);
            lock (gate)
            {
                var a = Find(f.id);
                if (a == null || !resets.TryGetValue(a.Id, out var code) || code != (f.code ?? "").Trim())
                    return Fail("code", "Wrong code - check the latest email.");
                if ((f.password ?? "").Length < 8) return Fail("password", "At least 8 characters.");
                resets.Remove(a.Id);
                a.SetPassword(f.password);
                return Reply(new { ok = true, token = Issue(a), user = a.Dto() });
            }
        });
        app.MapPost("/api/account/email", async (HttpRequest req) =>
        {
            var a = Caller(req);
            if (a == null) return Unauthorized();
            var f = await Body<Form>(req);
            string email = (f.email ?? "").Trim();
            lock (gate)
            {
                if (!MailRule.IsMatch(email)) return Fail("email", "That email looks incomplete.");
                if (a.HasPassword && !a.PasswordIs(f.password)) return Fail("password", "That password is not right.", 401);
                var other = Find(email);
                if (other != null && other != a) return Fail("email_taken", "That email already guards another hero.", 409);
                links[a.Id] = (email, Mail(email));
                return Reply(new { ok = true, verify = true, email });
            }
        });
        app.MapPost("/api/account/email/verify", async (HttpRequest req) =>
        {
            var a = Caller(req);
            if (a == null) return Unauthorized();
            var f = await Body<Form>(req);
            lock (gate)
            {
                if (!links.TryGetValue(a.Id, out var l) || l.code != (f.code ?? "").Trim() ||
                    !string.Equals(l.email, (f.email ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    return Fail("code", "Wrong code - check the latest email.");
                links.Remove(a.Id);
                a.Email = l.email;
                return Reply(new { ok = true, user = a.Dto() });
            }
        });
        // Google sign-in is an outside sign-in service: not here (the config says google false).
        app.MapPost("/api/auth/google/link", () => Fail("unavailable", "Google sign-in is not available.", 501));

        app.MapGet("/api/me", (HttpRequest req) =>
        {
            var a = Caller(req);
            lock (gate) return a == null ? Unauthorized() : Reply(new { user = a.Dto() });
        });
        app.MapPost("/api/logout", (HttpRequest req) =>
        {
            var a = Caller(req);
            string auth = req.Headers.Authorization.ToString();
            lock (gate)
            {
                if (a != null) ReleaseSeat(a, SeatOf(req));
                if (auth.StartsWith("Bearer ")) tokens.Remove(auth.Substring(7).Trim());
            }
            return Reply(new { ok = true });
        });
    }
}
