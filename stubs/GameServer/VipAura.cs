// Plain stand-in for the game's server (a game's server is not rebuilt): the VIP aura campaign as
// `VipAuraAccount05` reads it. A VIP account acquires the aura during the campaign (it ends January 3, 2027, as the
// client tells its players); it can wear it while VIP, and for good once the campaign has closed.
namespace GameServer;

public sealed partial class Server
{
    static readonly long AuraStarts = Ms(new DateTime(2026, 11, 1, 0, 0, 0, DateTimeKind.Utc));
    static readonly long AuraLocks = Ms(new DateTime(2027, 1, 3, 0, 0, 0, DateTimeKind.Utc));
    const int AuraMaxKills = 20000;

    sealed class Aura { public bool owned, equipped; public long acquiredAt; public int revision, kills; }

    readonly Dictionary<int, Aura> auras = new Dictionary<int, Aura>();

    class AuraEquip { public int charId; public bool equipped; }

    /// The account's aura, acquired on sight when it is VIP during the campaign (call under `gate`).
    Aura AuraOf(Account a)
    {
        if (!auras.TryGetValue(a.Id, out var aura)) auras[a.Id] = aura = new Aura();
        long now = Now;
        if (!aura.owned && Vip(a) && now >= AuraStarts && now < AuraLocks)
        {
            aura.owned = true; aura.acquiredAt = now; aura.revision++;
            Log("vip aura: " + a.Name + " acquired aura_vip_2026");
        }
        return aura;
    }

    object AuraState(Account a, Aura aura)
    {
        long now = Now;
        bool frozen = now >= AuraLocks, vip = Vip(a);
        bool canEquip = aura.owned && (vip || frozen);
        float t = Math.Clamp(aura.kills / (float)AuraMaxKills, 0f, 1f);
        return new
        {
            v = 1, aura.revision, accountKills = aura.kills, maximumKills = AuraMaxKills, campaignId = "vip_2026",
            itemId = "aura_vip_2026", slot = "aura", aura.owned, canEquip, equipped = aura.equipped && canEquip, frozen,
            canAcquire = false,
            acquisitionReason = aura.owned ? "owned" : now < AuraStarts ? "not_started" : frozen ? "closed" : "vip_required",
            goldMix = t * t, acquiredAtMs = aura.acquiredAt, locksAtMs = AuraLocks, serverNowMs = now, validUntilMs = now + 4000,
        };
    }

    void MapVipAura(WebApplication app)
    {
        app.MapGet("/api/vip-aura", (int charId, HttpRequest req) =>
        {
            var a = Caller(req);
            if (a == null) return Reply(new { ok = false, error = "unauthorized" }, 401);
            lock (gate)
                return OwnHero(a, charId) == null ? Reply(new { ok = false, error = "not_found" }, 404)
                    : Reply(new { ok = true, state = AuraState(a, AuraOf(a)) });
        });
        app.MapPost("/api/vip-aura/equip", async (HttpRequest req) =>
        {
            var a = Caller(req);
            if (a == null) return Reply(new { ok = false, error = "unauthorized" }, 401);
            var e = await Body<AuraEquip>(req);
            lock (gate)
            {
                if (OwnHero(a, e.charId) == null) return Reply(new { ok = false, error = "not_found" }, 404);
                var aura = AuraOf(a);
                if (!aura.owned) return Reply(new { ok = false, error = "not_owned" }, 409);
                if (!Vip(a) && Now < AuraLocks) return Reply(new { ok = false, error = "vip_required" }, 409);
                aura.equipped = e.equipped; aura.revision++;
                Log("vip aura: " + a.Name + (e.equipped ? " equipped" : " took off") + " aura_vip_2026");
                return Reply(new { ok = true, state = AuraState(a, aura) });
            }
        });
    }
}
