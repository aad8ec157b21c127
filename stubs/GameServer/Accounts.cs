// Plain stand-in for the game's server (a game's server is not rebuilt): accounts, passwords, tokens, the boot calls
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

    /// Test hook, in-process only: VIP for the account until `until`.
    public void GrantVip(string name, TimeSpan length)
    {
        lock (gate) { var a = Find(name); a.Owned.Add("vip"); a.VipUntil = DateTimeOffset.UtcNow + length; }
    }

    partial void MapAccounts(WebApplication app)
    {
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
        app.MapGet("/api/me", (HttpRequest req) =>
        {
            var a = Caller(req);
            lock (gate) return a == null ? Unauthorized() : Reply(new { user = a.Dto() });
        });
        app.MapPost("/api/logout", (HttpRequest req) =>
        {
            string auth = req.Headers.Authorization.ToString();
            lock (gate) if (auth.StartsWith("Bearer ")) tokens.Remove(auth.Substring(7).Trim());
            return Reply(new { ok = true });
        });
    }
}
