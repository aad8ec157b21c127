/*
 * Keeps the server's list of shared chests and projects it onto the scene's DepthsChest objects.
 * Reconcile validates the whole list before replacing the stored copy. Then, while CoreSharedLoot
 * is available, it destroys projections whose chest is gone and links each chest to a scene
 * object, spawning a projection when no object takes it. Apply pushes the stored list to a chest
 * that appears later, and Acknowledge routes chest and fortune replies to the first chest or
 * shrine that accepts them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public static class SharedLootInteractions
    {
        /// <summary>
        /// Copies of the last accepted list, replaced as a whole and never edited in place.
        /// </summary>
        private static SharedLootChestState[] chests = Array.Empty<SharedLootChestState>();
        /// <summary>
        /// Same rule as SharedLootClientState.Key: 1 to 160 printable ASCII characters, with no
        /// spaces.
        /// </summary>
        internal static bool Key(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 160) return false;
            foreach (var ch in value) if (ch < '!' || ch > '~') return false;
            return true;
        }
        /// <summary>
        /// Chests spawned by Reconcile with no scene counterpart; Clear and Reconcile destroy only
        /// these.
        /// </summary>
        private static readonly List<DepthsChest> projections = new List<DepthsChest>();
        public static bool WorldObserved { get; private set; }
        public static void ObserveWorld() { WorldObserved = true; }
        public static void ResetWorld() { Clear(); WorldObserved = false; }
        public static void Clear()
        {
            chests = Array.Empty<SharedLootChestState>();
            foreach (var projection in projections)
            {
                // Unity's bool check skips objects already destroyed; deactivating first hides the
                // object at once, since Destroy only takes effect at the end of the frame.
                if (projection)
                {
                    projection.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(projection.gameObject);
                }
            }
            projections.Clear();
        }
        internal static bool Valid(SharedLootChestState value)
        {
            return value != null && Key(value.chestId) && float.IsFinite(value.x) && float.IsFinite(value.z)
                && Mathf.Abs(value.x) <= 4096f && Mathf.Abs(value.z) <= 4096f
                && value.level >= 1 && value.level <= 300;
        }
        public static void Reconcile(SharedLootChestState[] values)
        {
            // The list is all or nothing: a list that is too long, has an invalid entry or repeats
            // a chestId leaves the previous list in place.
            if (values == null || values.Length > 128) return;
            for (var i = 0; i < values.Length; i++)
            {
                var value = values[i];
                if (!Valid(value)) return;
                for (var j = 0; j < i; j++) if (values[j].chestId == value.chestId) return;
            }
            // Stored before the availability check, so the list is kept even when the projection
            // step below is skipped.
            chests = new SharedLootChestState[values.Length];
            for (var i = 0; i < values.Length; i++)
            {
                var value = values[i];
                chests[i] = new SharedLootChestState { chestId = value.chestId, x = value.x, z = value.z, level = value.level, royal = value.royal, opened = value.opened };
            }
            if (!CoreSharedLoot.Available) return;
            for (var i = projections.Count - 1; i >= 0; i--)
            {
                var projection = projections[i];
                var stillPresent = false;
                if (projection)
                {
                    foreach (var value in chests) if (value.chestId == projection.SharedChestId) { stillPresent = true; break; }
                }
                if (!stillPresent)
                {
                    if (projection)
                    {
                        projection.gameObject.SetActive(false);
                        UnityEngine.Object.Destroy(projection.gameObject);
                    }
                    projections.RemoveAt(i);
                }
            }
            foreach (var value in chests)
            {
                var linked = false;
                // First choice is a live chest already carrying this id; next is any live chest
                // that is not a projection and accepts the state; last is a spawned projection.
                foreach (var chest in DepthsChest.All)
                {
                    if (chest && chest.isActiveAndEnabled && chest.SharedChestId == value.chestId && chest.ApplySharedState(value))
                    { linked = true; break; }
                }
                if (!linked)
                {
                    foreach (var chest in DepthsChest.All)
                        if (chest && chest.isActiveAndEnabled && !chest.SharedProjection && chest.ApplySharedState(value))
                        { linked = true; break; }
                }
                if (!linked)
                {
                    var projection = DepthsChest.SpawnCanonical(value);
                    if (projection) projections.Add(projection);
                }
            }
        }
        public static void Apply(DepthsChest chest)
        {
            if (!CoreSharedLoot.Available || !chest) return;
            foreach (var value in chests) chest.ApplySharedState(value);
        }
        /// <summary>
        /// Replies without an id in Id form are ignored; otherwise the first chest or shrine whose
        /// handler returns true consumes the reply.
        /// </summary>
        public static void Acknowledge(SharedLootReply reply)
        {
            if (!SharedLootClientState.Id(reply.id)) return;
            if (reply.op == "chest")
            {
                foreach (var chest in DepthsChest.All)
                    if (chest && chest.AcceptSharedAck(reply)) return;
            }
            else if (reply.op == "fortune")
            {
                foreach (var shrine in Shrine.All)
                    if (shrine && shrine.AcceptSharedFortune(reply)) return;
            }
        }
    }
}
