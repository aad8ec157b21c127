/*
 * Keeps the local hero's inventory, gold and pity state in step with loot that a server owns and
 * shares among the players in a room. Tick drives everything: it rebinds when the signed-in
 * identity changes, leaves rooms that no longer match, and starts at most one request per call, in
 * this order: a pending player drop, then a pending claim, then a state poll. Room pushes reach
 * RoomMessage, and request results go through Accept. Accept checks each reply, applies its grants
 * to the hero through Apply, then runs PostCommit side effects and republishes the visible drops.
 * The shared static fields tie these steps together, and Bind resets all of them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
namespace Jalsafen{public static class CoreSharedLoot{const int GrantBag=0,GrantFilter=1,GrantAutoSell=2;static SharedLootClientState model=new SharedLootClientState();static Player hero;static int heroId,accountId;static bool reading,claiming,protocolSeen,capacitySaveAllowed,playerDropsEnabled,playerDropping,debitNeedsResync;static SharedLootPlayerDropRequest pendingPlayerDrop;static readonly List<Applied> effects=new List<Applied>();static readonly HashSet<string> ownDropFootprint=new HashSet<string>(StringComparer.Ordinal);static float pollAt,retryAt;static double clockAt;static long clock;static string identity="",seat="";
/// <summary>
/// BlocksSaves lets a save through during recovery only when capacitySaveAllowed is set, meaning
/// the server left the claim pending because the bag was full, and no receipt recovery is needed.
/// </summary>
public static bool Available=>Current(model.Capture())&&model.Available;public static bool WorldReady=>Available&&model.WorldReady;public static bool Busy=>claiming||pendingPlayerDrop!=null;public static bool CanRequest=>WorldReady&&!Busy&&!reading&&!model.NeedsRecovery&&!SharedLootPity.Blocked&&Time.unscaledTime>=retryAt;public static bool NeedsSync=>Current(model.Capture())&&(model.NeedsRecovery||SharedLootPity.Blocked||pendingPlayerDrop!=null);public static bool NeedsReentry=>NeedsSync&&(LastErrorCode=="resync_required"||SharedLootPity.Blocked);public static bool BlocksSaves=>Current(model.Capture())&&(Busy||SharedLootPity.Blocked||(model.NeedsRecovery&&(!capacitySaveAllowed||model.ReceiptRecoveryRequired)));public static string PendingDropId=>model.PendingDropId;public static string LastErrorCode{get;private set;}="";public static int WorldVersion{get;private set;}
/// <summary>
/// Estimates server time in milliseconds from the last accepted clock plus real time elapsed since
/// then. For example, clock 1,000,000 taken at 10.0 s reads 1,002,500 at 12.5 s; before any clock
/// is set it is 0.
/// </summary>
public static long ServerNow=>clock+(clock>0?(long)(Math.Max(0d,Time.realtimeSinceStartupAsDouble-clockAt)*1000):0);
/// <summary>
/// These accessors return saved revisions and receipts only for the bound hero whose character id
/// is still current, so another player or a switched character gets 0 or an empty string.
/// </summary>
public static long RevisionFor(Player player)=>player&&player==hero&&heroId==Online.CharId?model.Revision:0;public static string ReceiptFor(Player player)=>player&&player==hero&&heroId==Online.CharId?model.Receipt:"";public static int PityRevisionFor(Player player)=>player&&player==hero&&heroId==Online.CharId?SharedLootPity.Revision:0;public static string PityReceiptFor(Player player)=>player&&player==hero&&heroId==Online.CharId?SharedLootPity.Receipt:"";
public static string PersonalPityEpochFor(Player player)=>player&&player==hero&&heroId==Online.CharId?SharedLootPity.Epoch:"";
public static int PersonalPitySequenceFor(Player player)=>player&&player==hero&&heroId==Online.CharId?SharedLootPity.Sequence:0;
public static SharedLootDrop Drop(string id)=>WorldReady?model.Get(id):null;public static IEnumerable<SharedLootDrop> Drops=>model.Drops;
internal static SharedLootContext CaptureContext()=>model.Capture();
/// <summary>
/// Replaces the whole client state with a fresh model for this identity. Personal pity is rebound
/// with a new random epoch unless the journal is preserved, and a negative savedPity falls back to
/// the local legendary roll counter. protocolSeen counts the protocol as active once any revision
/// exists, so requests can start. Pending drops, effects, footprints and visible shared drops are
/// cleared, and WorldVersion is bumped so observers refresh.
/// </summary>
public static void Bind(Player player,long revision,string receipt,int savedPityRevision=0,string savedPityReceipt="",int savedPity=-1,bool preservePersonalJournal=false){bool wasActive=protocolSeen;hero=player;heroId=Online.CharId;accountId=Online.SignedIn&&!Online.Guest&&Online.Account!=null?Online.Account.id:0;identity=Online.Token??"";seat=Online.Seat;model=new SharedLootClientState();model.Bind(accountId,heroId,identity,seat,revision,receipt);if(!preservePersonalJournal)SharedLootPity.Bind(savedPity>=0?savedPity:Loot.rollsSinceLegendary,savedPityRevision,savedPityReceipt,Guid.NewGuid().ToString("N"));if(SharedLootPity.Blocked)model.RequireRecovery(model.Capture());capacitySaveAllowed=claiming=reading=false;protocolSeen=revision>0||savedPityRevision>0||(preservePersonalJournal&&wasActive);pollAt=retryAt=0;clock=0;LastErrorCode="";effects.Clear();WorldVersion++;pendingPlayerDrop=null;debitNeedsResync=playerDropping=playerDropsEnabled=false;ownDropFootprint.Clear();LootDrop.SyncShared(Array.Empty<SharedLootDrop>());SharedLootInteractions.Clear();}
/// <summary>
/// Current requires every identity field in the snapshot (account, character, token, seat) to still
/// match live values. A late coroutine result for an older binding is therefore ignored. Tick
/// rebinds on any change, and restore carries the old revision, receipt and pity forward only for
/// the same hero and character with an unchanged or previously unknown account. Bind creates a new
/// model, so recovery is re-required afterwards.
/// </summary>
internal static bool Current(SharedLootContext context)=>hero&&hero==Player.I&&!ArtAssets.ValidationMode&&!Online.LocalArtReview&&!Game.Trial&&Online.SignedIn&&!Online.Guest&&!Online.SeatLost&&Online.Account!=null&&Online.Account.id==context.accountId&&Online.CharId==context.charId&&Online.Token==context.token&&Online.Seat==context.seat&&model.Current(context);public static void Tick(){if(ArtAssets.ValidationMode||Online.LocalArtReview)return;int id=Online.SignedIn&&!Online.Guest&&!Online.SeatLost&&Online.Account!=null?Online.Account.id:0;if(hero!=Player.I||heroId!=Online.CharId||accountId!=id||identity!=(Online.Token??"")||seat!=Online.Seat){bool restore=hero&&hero==Player.I&&heroId==Online.CharId&&(accountId==id||accountId==0);long revision=restore?model.Revision:0;string receipt=restore?model.Receipt:"";bool recovering=restore&&(model.NeedsRecovery||pendingPlayerDrop!=null);Bind(Player.I,revision,receipt,restore?SharedLootPity.Revision:0,restore?SharedLootPity.Receipt:"",preservePersonalJournal:restore);if(recovering)model.RequireRecovery(model.Capture());}
// Requests need Online.I to host coroutines, and nothing runs while the application is unfocused.
var context=model.Capture();if(!Current(context)||!Online.I||!Application.isFocused)return;
// A room is abandoned as soon as the connection drops, travel starts, or the map or social nonce
// moves away from the one captured on entry.
if(model.Available&&(!Net.Connected||Game.Traveling||context.map!=World.Map.ToString()||context.nonce!=Net.SocialActivityNonce))RoomEnded();
// Spawn ticking still runs before the protocol is seen, but no request is sent until the protocol
// is seen or recovery is needed.
if(Online.HeroExitActive&&NeedsReentry)return;LootDrop.TickSharedSpawn();if(!protocolSeen&&!model.NeedsRecovery)return;
// Each branch pushes retryAt three seconds ahead and returns, so one tick starts one request and
// failures back off.
if(pendingPlayerDrop!=null&&!playerDropping&&!reading&&!claiming&&Time.unscaledTime>=retryAt){playerDropping=true;retryAt=Time.unscaledTime+3;Online.I.StartCoroutine(DropPlayerItem(model.Capture(),pendingPlayerDrop));return;}
// A pending claim is not resent while receipt recovery is required, because a state read has to
// restore the receipts first.
var pending=model.Pending;if(pending!=null&&!model.ReceiptRecoveryRequired&&!reading&&!claiming&&Time.unscaledTime>=retryAt){claiming=true;retryAt=Time.unscaledTime+3;Online.I.StartCoroutine(Claim(model.Capture(),pending));return;}
// Polls every 2 s while recovering and every 8 s otherwise. Other code sets pollAt to 0 to force
// the next tick to poll.
if(!reading&&!claiming&&!playerDropping&&Time.unscaledTime>=pollAt&&(model.Available||model.NeedsRecovery)){pollAt=Time.unscaledTime+(model.NeedsRecovery?2:8);Online.I.StartCoroutine(Read(model.Capture()));}}
/// <summary>
/// Has no effect outside a room, which is shown by an empty captured map.
/// </summary>
public static void RoomEnded(){if(model.Capture().map.Length==0)return;model.LeaveRoom();playerDropsEnabled=false;ownDropFootprint.Clear();WorldVersion++;LootDrop.SyncShared(Array.Empty<SharedLootDrop>());SharedLootInteractions.Clear();}
/// <summary>
/// Forces recovery and an immediate poll. It also clears capacitySaveAllowed so BlocksSaves holds
/// until the server state is re-read.
/// </summary>
public static void SaveConflict(){var context=model.Capture();if(!Current(context))return;capacitySaveAllowed=false;protocolSeen=true;model.RequireRecovery(context);pollAt=0;}
public static void RoomMessage(string raw){var reply=Decode(raw);var context=model.Capture();if(!Current(context)||reply==null||reply.v!=1||reply.accountId!=context.accountId||reply.charId!=context.charId)return;
// A ready message is taken only for the live map and nonce, with a positive server time and the
// one expected catalog value. Player drops follow the server flag, and the next tick polls at
// once.
if(reply.op=="ready"){if(!Net.Connected||Game.Traveling||reply.map!=World.Map.ToString()||reply.nonce!=Net.SocialActivityNonce||!reply.ok||reply.serverNow<1||reply.catalog!="606ce80bb5037a9d7352830248ba94cc")return;if(model.EnterRoom(context,reply.map,reply.nonce,reply.epoch,reply.available,reply.catalog,reply.ld)){protocolSeen|=reply.available;playerDropsEnabled=reply.playerDrops;pollAt=0;Clock(reply.serverNow,Time.realtimeSinceStartupAsDouble);WorldVersion++;Net.ObserveSharedLootSources();}return;}
// Chest and fortune acknowledgements must match the captured room exactly. World-only pushes are
// limited to upsert and remove, and a refused one forces a poll if the world is not ready. Clock
// adds the time since the request to the server time and only moves forward. For example, server
// 5000 with 0.2 s elapsed gives 5200, which is ignored if ServerNow already reads 5300.
if(reply.op=="chest"||reply.op=="fortune"){if(reply.map!=context.map||reply.nonce!=context.nonce||reply.epoch!=context.epoch||reply.catalog!=context.catalog||reply.nonce!=Net.SocialActivityNonce||reply.serverNow<1)return;Clock(reply.serverNow,Time.realtimeSinceStartupAsDouble);SharedLootInteractions.Acknowledge(reply);return;}if(reply.worldOnly){if(reply.op!="upsert"&&reply.op!="remove")return;if(model.AcceptWorld(context,reply)){Clock(reply.serverNow,Time.realtimeSinceStartupAsDouble);WorldVersion++;LootDrop.SyncShared(model.Drops);}else if(!model.WorldReady)pollAt=0;return;}Accept(context,reply,Time.realtimeSinceStartupAsDouble);}private static void Clock(long serverNow,double requestAt){var estimate=serverNow+(long)(Math.Max(0d,Time.realtimeSinceStartupAsDouble-requestAt)*1000);if(serverNow>0&&estimate>=ServerNow){clock=estimate;clockAt=Time.realtimeSinceStartupAsDouble;}}
/// <summary>
/// The checks run in a fixed order, and each failure switches to recovery with its own error code:
/// a catalog change inside the room, a revision gap or a resync demand, and then a pity mismatch. A
/// claim rejection drops any earlier permission to save at capacity.
/// </summary>
private static bool Accept(SharedLootContext context,SharedLootReply reply,double requestAt){if(!Current(context)||reply==null||reply.v!=1||reply.accountId!=context.accountId||reply.charId!=context.charId||!SharedLootClientState.Id(reply.catalog))return false;if(reply.op!="receipts"&&model.CurrentRoom(context)&&!string.IsNullOrEmpty(context.catalog)&&reply.catalog!=context.catalog){RoomEnded();model.RequireRecovery(context);LastErrorCode="catalog_changed";pollAt=0;return false;}if(reply.hasGap||reply.error=="resync_required"){model.RequireRecovery(context);LastErrorCode="resync_required";return false;}if(!SharedLootPity.Accept(reply.pity,reply.pityRevision,reply.pityReceipt,reply.pityPersonalEpoch,reply.pityPersonalSequence)){model.RequireRecovery(context);LastErrorCode="pity_sync_required";return false;}bool rejected=model.RejectClaim(context,reply);if(rejected)capacitySaveAllowed=false;
// A failed reply allows a capacity save only when it concerns the pending claim, which is still
// pending because of bag_full at the current revision. The clock is updated only from successful
// replies.
if(!reply.ok){capacitySaveAllowed=model.PendingClaimId.Length>0&&reply.claimId==model.PendingClaimId&&reply.claimState=="pending"&&reply.error=="bag_full"&&reply.lr==model.Revision;LastErrorCode=reply.error??"unavailable";if(rejected||capacitySaveAllowed){if(reply.error=="bag_full")Online.SaveChar();}return false;}Clock(reply.serverNow,requestAt);
// AcceptGrants calls Apply for each grant; Apply queues its effects here and may set
// debitNeedsResync, so both are reset first.
effects.Clear();debitNeedsResync=false;string claimId=model.PendingClaimId;bool complete=model.AcceptGrants(context,reply,Apply);
// A claim that resolved clears the backoff so the player can claim again at once.
if(claimId.Length>0&&model.PendingClaimId.Length==0)retryAt=0;if(model.PendingClaimId.Length>0&&reply.claimId==model.PendingClaimId&&reply.claimState=="pending"&&reply.error=="bag_full"&&reply.lr==model.Revision&&!model.ReceiptRecoveryRequired){capacitySaveAllowed=true;Online.SaveChar();}
// Side effects run only after all grants are applied, and the inventory change event fires once. A
// listener exception is logged so it cannot abort the rest of the reply.
bool changed=effects.Count>0;foreach(var entry in effects)PostCommit(entry);effects.Clear();if(changed){try{hero.inv.onChanged?.Invoke();}catch(Exception exception){Debug.LogException(exception);}}
// Receipt replies carry no world data, so only other replies in the current room update drops and
// reconcile chests.
if(model.CurrentRoom(context)&&reply.op!="receipts"){if(model.AcceptWorld(context,reply)){WorldVersion++;SharedLootInteractions.Reconcile(reply.chests);}else if(!model.WorldReady)pollAt=0;}
// Error code precedence: a debit mismatch first, then the server error, then "loot_sync_required"
// if not all grants applied, otherwise empty.
LootDrop.SyncShared(model.WorldReady?model.Drops:Array.Empty<SharedLootDrop>());LastErrorCode=debitNeedsResync?"resync_required":!string.IsNullOrEmpty(reply.error)?reply.error:complete?"":"loot_sync_required";return complete;}
/// <summary>
/// Returning false refuses a grant. A removal grant needs each removed loot id to match exactly one
/// bag item; for example, two bag items sharing an id give a count of 2, so the grant is refused
/// and a resync is flagged.
/// </summary>
private static bool Apply(SharedLootGrant grant){if(!hero||hero!=Player.I||grant.recipientCharId!=heroId||Online.CharId!=heroId)return false;Item[] items,collected;if(grant.removedLootIds!=null&&grant.removedLootIds.Length>0){foreach(string id in grant.removedLootIds)if(hero.inv.bag.FindAll(item=>item.lootId==id).Count!=1){debitNeedsResync=true;return false;}hero.inv.bag.RemoveAll(item=>Array.IndexOf(grant.removedLootIds,item.lootId)>=0);effects.Add(new Applied{grant=grant,items=Array.Empty<Item>()});return true;}
// A receipt whose items cannot be unpacked is refused.
items=new Item[grant.items.Length];try{for(int index=0;index<items.Length;index++)items[index]=CharSave.UnpackLook(grant.items[index]);}catch{return false;}if(grant.disposition==GrantBag&&hero.inv.bag.Count+items.Length>Inventory.BagSize)return false;
// An item whose loot id already exists in the bag, stash, equipment or last-lost list refuses the
// whole grant, so a replayed receipt cannot duplicate it. Non-bag dispositions report the server's
// collected item instead. Gold is clamped at int.MaxValue, so 2,147,483,000 plus 1,000 gives
// 2,147,483,647.
foreach(var item in items){foreach(var local in hero.inv.bag)if(local.lootId==item.lootId)return false;foreach(var local in hero.inv.stash)if(local.lootId==item.lootId)return false;foreach(var local in hero.inv.equipped.Values)if(local!=null&&local.lootId==item.lootId)return false;foreach(var local in hero.lastLost)if(local!=null&&local.lootId==item.lootId)return false;}collected=items;if(grant.disposition!=GrantBag)try{collected=new[]{CharSave.UnpackLook(grant.collectedItem)};}catch{return false;}if(grant.disposition==GrantBag)hero.inv.bag.AddRange(items);hero.inv.gold=(int)Math.Min(2147483647L,(long)hero.inv.gold+grant.gold);effects.Add(new Applied{grant=grant,items=collected});return true;}
/// <summary>
/// Runs the visible and telemetry consequences of one grant that has already been committed to the
/// inventory.
/// </summary>
private static void PostCommit(Applied entry){
// Removing a returned player drop has no gained item to celebrate and is not newly collected loot.
if(entry.grant.removedLootIds!=null&&entry.grant.removedLootIds.Length>0){Hud.Log(entry.grant.removedLootIds.Length==1?"Item dropped.":"Items dropped.",Art.Hex("e3c889"));return;}
try{
// Loot received from another player's drop is reported as a separate source from monster loot.
string dropSource=entry.grant.playerTransfer?"player_drop":"shared_monster";for(int index=0;index<entry.items.Length;index++){
// A newly filtered item did not collect wardrobe looks or count toward session pickups.
if(entry.grant.disposition!=GrantFilter){Wardrobe.Learn(hero,entry.items[index]);Session.Picked(entry.items[index],false);}
// Telemetry records only observed transitions from the committed grant.
Telemetry.Record(entry.grant.disposition==GrantFilter?"drop_filtered":"drop_collected",1,dropSource,entry.items[index]);
// Auto-sold items log a sale event in addition to the collection event above.
if(entry.grant.disposition==GrantAutoSell){Telemetry.Record("loot_sold",1,"auto_sale",entry.items[index]);}
if(entry.grant.disposition==GrantBag)Hud.Log("You picked up: ["+entry.items[index].name+"]",entry.items[index].Color);}
// A receipt can carry several nonzero item prices, so source telemetry cannot be one wrong singular item.
if(entry.grant.gold>0)Telemetry.Record("gold_source",entry.grant.gold,entry.grant.disposition==GrantAutoSell?"sale":entry.grant.disposition==GrantFilter?"loot_filter":dropSource);
// Gold from an auto-sale is a sale, so it does not trigger the pickup reaction.
if(entry.grant.gold>0&&entry.grant.disposition!=GrantAutoSell)hero.OnGoldPickup();
// A single auto-sold item records its sale.
if(entry.grant.disposition==GrantAutoSell&&entry.items.Length==1)AutoSell.RecordCanonicalSale(hero,entry.items[0],entry.grant.gold);
// Only bag grants play the pickup sound. Filtered and sold items, or gold alone, play the gold
// sound.
if(entry.items.Length>0)Sfx.Play(entry.grant.disposition==GrantBag?"pickup":"gold",0.6f,0.08f);else if(entry.grant.gold>0)Sfx.Play("gold",0.5f,0.15f);
}catch(Exception exception){Debug.LogException(exception);}
// Gear gained from shared monster loot is confirmed by its grant id.
if(entry.items.Length>0&&!entry.grant.playerTransfer)Activities.ConfirmCanonicalGear(entry.grant.grantId);}
/// <summary>
/// Player drops are offered only when the server enabled them and PvP drops are live, in a dungeon
/// depths floor, for a bag item with a valid loot id.
/// </summary>
public static bool ShowsPlayerDrop(Item item)=>playerDropsEnabled&&Net.PvpDropLive&&Available&&hero&&WorldGen.InDungeon(hero.Pos)&&WorldGen.DepthsFloor(hero.Pos)&&item!=null&&SharedLootClientState.Id(item.lootId)&&hero.inv.bag.Contains(item);
public static bool PlayerDropPending(Item item)=>item!=null&&pendingPlayerDrop!=null&&pendingPlayerDrop.lootId==item.lootId;
/// <summary>
/// The hero's own published drop is skipped by auto-pickup only while nearby. Leaving range forgets
/// the id, so it can be picked up normally later.
/// </summary>
public static bool SkipAutoPickupOfOwnDrop(string id,bool nearby){if(!nearby){ownDropFootprint.Remove(id);return false;}return ownDropFootprint.Contains(id);}
/// <summary>
/// The request keeps its own id and a room snapshot, so Tick can resend it unchanged if no matching
/// reply arrives.
/// </summary>
public static bool TryDropItem(Item item){if(!ShowsPlayerDrop(item)||!CanRequest||!Online.I||hero.dead||Game.Traveling||Activities.Claiming||Activities.NeedsSync)return false;var context=model.Capture();pendingPlayerDrop=new SharedLootPlayerDropRequest{id=Guid.NewGuid().ToString("N"),lootId=item.lootId,charId=context.charId,nonce=context.nonce,epoch=context.epoch,map=context.map,catalog=context.catalog,ld=context.ld};playerDropping=true;retryAt=Time.unscaledTime+3;Online.I.StartCoroutine(DropPlayerItem(context,pendingPlayerDrop));return true;}
/// <summary>
/// A reply for another request or identity is ignored and the drop stays pending for a retry,
/// except after a 403 or 426 status.
/// </summary>
private static IEnumerator DropPlayerItem(SharedLootContext context,SharedLootPlayerDropRequest drop){try{int status=0;string raw=null;double at=Time.realtimeSinceStartupAsDouble;yield return Online.SharedLootCall("POST",drop.ld==1?"/api/loot/drop?ld=1":"/api/loot/drop",drop,context,(code,text)=>{status=code;raw=text;});if(!Current(context)||pendingPlayerDrop!=drop)yield break;var reply=Decode(raw);if(reply==null||reply.dropRequestId!=drop.id||reply.accountId!=context.accountId||reply.charId!=context.charId){if(status==403||status==426)pendingPlayerDrop=null;yield break;}
// Only the server-created public drop may be hidden locally. Once this returned id disappears, a reused id is remote again.
if(reply.dropTransferState=="published"&&model.CurrentRoom(context)&&reply.createdDropIds!=null&&reply.createdDropIds.Length==1&&SharedLootClientState.Id(reply.createdDropIds[0])){if(ownDropFootprint.Count>=32)ownDropFootprint.Clear();ownDropFootprint.Add(reply.createdDropIds[0]);}
// Published, discarded, 403 and 426 end the request. A published drop whose grants could not be
// applied forces recovery so the bag is re-read from the server.
bool applied=Accept(context,reply,at);if(reply.dropTransferState=="published"||reply.dropTransferState=="discarded"||status==403||status==426){pendingPlayerDrop=null;if(reply.dropTransferState=="published"&&!applied){model.RequireRecovery(context);pollAt=0;}if(!string.IsNullOrEmpty(reply.error))Hud.Log("Could not drop this item.",Art.Hex("ff8a6a"));}
}finally{if(Current(context)){playerDropping=false;pollAt=0;}}}
/// <summary>
/// A claim needs an unexpired drop by the server clock, within pickup radius on the x/z plane. For
/// example, radius 2 with offsets 1 and 1.5 gives 3.25, which is not above 4, so it is in range.
/// Item drops bound for the bag also need a free slot.
/// </summary>
public static bool TryClaim(string id,int disposition=GrantBag){if(!WorldReady||Busy||reading||!Online.I||!hero||hero.dead||Game.Traveling||Activities.Claiming||Activities.NeedsSync||Time.unscaledTime<retryAt)return false;var context=model.Capture();var drop=model.Get(id);if(drop==null||drop.expiresAt<=ServerNow)return false;float deltaX=hero.Pos.x-drop.x,deltaZ=hero.Pos.z-drop.z;if(deltaX*deltaX+deltaZ*deltaZ>drop.pickupRadius*drop.pickupRadius)return false;if(drop.item!=null&&disposition==GrantBag&&hero.inv.bag.Count>=Inventory.BagSize)return false;
// A claim that BeginClaim refuses sends nothing, and a started claim blocks new ones for one
// second.
var claim=model.BeginClaim(context,id,Guid.NewGuid().ToString("N"),disposition);if(claim==null)return false;capacitySaveAllowed=false;claiming=true;retryAt=Time.unscaledTime+1;Online.I.StartCoroutine(Claim(context,claim));return true;}
/// <summary>
/// Any non-2xx status or unreadable body records an error and forces a poll. The claiming flag is
/// cleared only if the binding is unchanged, since a rebind has already reset it.
/// </summary>
private static IEnumerator Claim(SharedLootContext context,SharedLootClaim claim){try{int status=0;string raw=null;double at=Time.realtimeSinceStartupAsDouble;yield return Online.SharedLootCall("POST",claim.ld==1?"/api/loot/claim?ld=1":"/api/loot/claim",claim,context,(code,text)=>{status=code;raw=text;});if(!Current(context))yield break;var reply=Decode(raw);if(reply!=null)Accept(context,reply,at);if(status<200||status>=300||reply==null){LastErrorCode=reply?.error??"unavailable";pollAt=0;}}finally{if(Current(context)){claiming=false;pollAt=0;}}}
/// <summary>
/// The state read asks for recovery when the room is gone, offline, or on a stale nonce. Otherwise
/// it names the current room so world drops come back too.
/// </summary>
private static IEnumerator Read(SharedLootContext context){reading=true;try{string path="/api/loot/state?charId="+context.charId+"&revision="+model.Revision;if(!model.Available||!Net.Connected||context.nonce!=Net.SocialActivityNonce)path+="&recover=1";else path+="&nonce="+UnityWebRequest.EscapeURL(context.nonce)+"&map="+UnityWebRequest.EscapeURL(context.map)+(context.ld==1?"&ld=1":"");int status=0;string raw=null;double at=Time.realtimeSinceStartupAsDouble;yield return Online.SharedLootCall("GET",path,null,context,(code,text)=>{status=code;raw=text;});if(!Current(context))yield break;var reply=Decode(raw);if(reply!=null)Accept(context,reply,at);if(status<200||status>=300||reply==null)LastErrorCode=reply?.error??"unavailable";}finally{if(Current(context))reading=false;}}
/// <summary>
/// Bodies that are empty, longer than 2,097,152 characters, or not valid JSON decode to null, and
/// callers treat null as no reply.
/// </summary>
private static SharedLootReply Decode(string raw){if(string.IsNullOrEmpty(raw)||raw.Length>2097152)return null;try{return JsonUtility.FromJson<SharedLootReply>(raw);}catch{return null;}}
/// <summary>
/// Pairs a committed grant with the items its side effects should report.
/// </summary>
private sealed class Applied{public SharedLootGrant grant;public Item[] items;}
}}
