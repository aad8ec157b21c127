/*
 * Spawns a camp of enemies of the listed kinds around a center, one member per SpawnNext call, and
 * keeps the members in alive. Call BeginSpawn to reset the cycle, then call SpawnNext until it
 * returns false; SpawnAll does both in one go. When depthsRoom25 is set, the cycle is staged.
 * Members spawn hidden, the finished formation goes to WorldGen and then Net, and only
 * CommitDepths25 stamps the members and shows them. CancelSpawn aborts a staged cycle, and
 * StageDepthsCommit25 restages an existing full camp without respawning it.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Jalsafen
{
    public class Pack
    {
        public Vector3 center; public float radius = 3.5f;
        public EnemyKind[] kinds; public int minL, maxL;
        public float eliteChance = 0.08f;
        public readonly List<Enemy> alive = new List<Enemy>();
        public float respawnT;
        // Internal generated-pack bookkeeping, not network or save state.
        internal float respawnProbeT;
        internal bool respawnOccupied;
        public bool lodeClamp;
        /// <summary>
        /// Generation stamped by the last CommitDepths25; it is 0 when the commit ran without Net.
        /// </summary>
        public int depthsGeneration25;
        public bool AwaitingDepths25 => awaitingDepths25;
        public bool DepthsStaged25 => depthsStaged25;
        /// <summary>
        /// Meaning of each flag: staged keeps members hidden until commit; awaiting means a Net
        /// commit is in flight and SpawnNext idles; rareRolled means the rare roll already ran this
        /// cycle; placement means the dungeon formation is already completed.
        /// </summary>
        bool depthsStaged25, awaitingDepths25, depthsRareRolled25, depthsPlacement25;
        public int elyPhases = 3;
        public int depthsRoom25 = -1;
        public string depthsNonce25 = ""; // fresh mutation identity for each staged attempt
        /// <summary>
        /// Index into kinds of the next member to spawn, so after a spawn the new member's slot is
        /// next - 1.
        /// </summary>
        int next;
        bool spawning, eliteDone;
        public bool Spawning => spawning;   // still spawning members (don't reset a camp mid-spawn)
        public void BeginSpawn()
        {
            alive.Clear(); next = 0; eliteDone = false; spawning = true;
            // A camp is staged only when it is bound to a depths room, which means a non-negative
            // depthsRoom25.
            depthsStaged25 = depthsRoom25 >= 0;
            awaitingDepths25 = depthsRareRolled25 = depthsPlacement25 = false;
            // Each staged attempt gets a new 32-character hex nonce, which is copied to its
            // members.
            depthsNonce25 = depthsStaged25 ? System.Guid.NewGuid().ToString("N") : "";
        }
        public void CancelSpawn()
        {
            if (depthsStaged25)
            {
                // Only staged members are torn down here; members of an unstaged cycle stay in
                // alive and in the world.
                foreach (var enemy in alive)
                    if (enemy)
                    {
                        enemy.gameObject.SetActive(false);
                        // The net-id entry is removed only while it still points at this object,
                        // so a different enemy that reuses the id keeps its entry.
                        if (Enemy.ByNet.TryGetValue(enemy.netId, out var known) && known == enemy)
                            Enemy.ByNet.Remove(enemy.netId);
                        Object.Destroy(enemy.gameObject);
                    }
                alive.Clear(); respawnOccupied = false; respawnProbeT = 0f;
            }
            spawning = depthsStaged25 = awaitingDepths25 = false;
        }
        public bool StageDepthsCommit25()
        {
            if (depthsStaged25) return true;
            // Restaging needs a full camp, with one member per kind, and each member must sit in
            // its own slot of this room with the kind listed for that slot.
            if (depthsRoom25 < 0 || alive.Count != kinds.Length ||
                alive.Exists(e => !e || !e.CanStageDepths25)) return false;
            for (int i = 0; i < alive.Count; i++)
            {
                var enemy = alive[i];
                if (enemy.pack != this || enemy.depthsCamp25 != depthsRoom25 ||
                    enemy.depthsSlot25 != i || enemy.kind != kinds[i]) return false;
            }
            // Setting next to kinds.Length and placement to true makes the next SpawnNext skip
            // spawning and formation and go straight to the Net commit.
            depthsStaged25 = true; spawning = true; next = kinds.Length;
            awaitingDepths25 = false; depthsPlacement25 = true; depthsNonce25 = System.Guid.NewGuid().ToString("N");
            foreach (var enemy in alive) enemy.gameObject.SetActive(false);
            return true;
        }
        public void CommitDepths25(int generation)
        {
            if (!depthsStaged25) return;
            depthsGeneration25 = generation;
            depthsStaged25 = awaitingDepths25 = spawning = false;
            for (int i = 0; i < alive.Count; i++)
            {
                var enemy = alive[i];
                if (!enemy) continue;
                enemy.depthsCamp25 = depthsRoom25; enemy.depthsSlot25 = i;
                enemy.depthsGeneration25 = generation; enemy.depthsNonce25 = depthsNonce25;
                // Slot 0 of the camp in the dungeon boss room becomes the warden.
                enemy.DepthsWarden25 = center == WorldGen.DungeonBossRoom && i == 0;
                enemy.gameObject.SetActive(true);
            }
            // A committed camp counts as occupied and its respawn timers restart.
            respawnT = 0f; respawnProbeT = 0f; respawnOccupied = true;
            // The rare roll runs once per BeginSpawn cycle; StageDepthsCommit25 does not reset
            // this flag.
            if (!depthsRareRolled25) { depthsRareRolled25 = true; Spawner.MaybeRareAt(this); }
        }
        public bool SpawnNext()
        {
            if (!spawning) return false;
            // Once all members exist, a staged camp completes its formation once, then either
            // waits for Net (returning false while awaitingDepths25 is set) or commits at once
            // with generation 0; an unstaged camp just ends and rolls for a rare.
            if (next >= kinds.Length)
            {
                if (depthsStaged25)
                {
                    if (awaitingDepths25) return false;
                    if (!depthsPlacement25) { depthsPlacement25 = true; WorldGen.CompleteDungeonFormation25(this); }
                    if (Net.BeginDepthsCommit25(this)) { awaitingDepths25 = true; return false; }
                    CommitDepths25(0);
                }
                else { spawning = false; Spawner.MaybeRareAt(this); }
                return false;
            }
            var kind = kinds[next++];
            var off = Random.insideUnitCircle * radius;
            // At most one elite per cycle: each member rolls eliteChance until one roll succeeds.
            bool elite = !eliteDone && Random.value < eliteChance; if (elite) eliteDone = true;
            var pos = center + new Vector3(off.x, 0, off.y);
            // Integer Random.Range excludes its upper bound, so the +1 makes maxL reachable.
            var en = Enemy.Spawn(kind, pos, Random.Range(minL, maxL + 1), elite);
            // Canonical cave points only.
            if (WorldGen.InDungeon(center))
            {
                // In a dungeon, the room's spawn point for this slot replaces the random offset,
                // and home follows that point.
                en.transform.position = WorldGen.DungeonSpawnPoint25(this, en, next - 1, pos);
                en.home = en.Pos;
            }
            en.pack = this;
            en.SetEarlyNaturalBalance(true, 3);
            if (depthsStaged25)
            {
                en.depthsCamp25 = depthsRoom25; en.depthsSlot25 = next - 1; en.depthsNonce25 = depthsNonce25;
                // next == 1 is the first member, which matches slot 0 in CommitDepths25.
                en.DepthsWarden25 = center == WorldGen.DungeonBossRoom && next == 1;
                en.gameObject.SetActive(false);
            }
            alive.Add(en);
            // Staged members mark the camp occupied only when it commits.
            if (!depthsStaged25) { respawnT = 0f; respawnProbeT = 0f; respawnOccupied = true; }
            return true;
        }
        public void SpawnAll()
        {
            BeginSpawn();
            // Stops at the end of the cycle, or while a staged camp waits for Net.
            while (SpawnNext()) { }
        }
    }
}
