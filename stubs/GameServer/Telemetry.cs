// Plain stand-in for the game's server (a game's server is not rebuilt): onboarding telemetry (`/api/onboard`).
// The onboarding steps are logged; the meta-trial steps (`MetaTrialTelemetry`, v 2) are acknowledged
// by name: "queued" for a guest's first report of a step, "account" for a signed-in one's, "duplicate" after that.
namespace GameServer;

public sealed partial class Server
{
    /// Meta steps already recorded: "device|step" for guests, "#account|step" for accounts.
    readonly HashSet<string> metaSeen = new HashSet<string>();

    static readonly string[] MetaSteps = { "meta_character_created", "meta_first_mob_killed", "meta_second_map_entered" };

    class Onboard { public int v, t, lv; public string d, s, c; public long at; public bool g; }

    void MapTelemetry(WebApplication app)
    {
        app.MapPost("/api/onboard", async (HttpRequest req) =>
        {
            var o = await Body<Onboard>(req);
            if (string.IsNullOrEmpty(o.d) || string.IsNullOrEmpty(o.s)) return Reply(new { ok = false, error = "step" }, 400);
            var a = Caller(req);
            lock (gate)
            {
                if (o.v != 2)
                {
                    Log("onboard: " + o.s + " (" + o.c + ", level " + o.lv + ", " + o.t + " s) from " + o.d);
                    return Reply(new { ok = true });
                }
                if (!MetaSteps.Contains(o.s)) return Reply(new { ok = false, error = "step" }, 400);
                if (!o.g && a == null) return Unauthorized();
                string who = o.g ? o.d : "#" + a.Id;
                string state = !metaSeen.Add(who + "|" + o.s) ? "duplicate" : o.g ? "queued" : "account";
                Log("onboard: " + o.s + " (" + o.c + ", level " + o.lv + ") from " + (o.g ? "guest " + o.d : a.Name) + ": " + state);
                return Reply(new { ok = true, metaAck = o.s, metaState = state });
            }
        });
    }
}
