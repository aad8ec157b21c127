/*
 * Records the local hero's cosmetic selection as a slot bitmask plus a Decor. The record is bound
 * to the player, character id and session token at the time Apply ran. Selection and Profile
 * return it only while SameOwner still holds; otherwise they return 0 or default. Bit turns a slot
 * and item id into one mask bit. ReadRoomSelection applies the same decoding to pieces that other
 * players publish. Apply republishes through Net and rebuilds the visual on a change.
 * ValidateOwner clears the record once the session no longer matches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Battle-pass cosmetic selection of the local signed-in hero, and decoding of the
    /// selections other players publish with the room.
    /// </summary>
    public static class SeasonWardrobe
    {
        // RPC payload shapes.
        [Serializable]
        public sealed class Piece
        {
            /// <summary>
            /// Slot name the piece is worn in; it must equal the slot encoded in itemId to
            /// contribute a bit.
            /// </summary>
            public string slot;
            public string itemId;
        }

        /// <summary>
        /// Matched whole and ordinally, for every class in range.
        /// </summary>
        private const string UniversalCape = "universal:cape";
        /// <summary>
        /// Snapshot taken by Apply; SameOwner compares these with the live session.
        /// </summary>
        private static Player owner;
        private static int ownerHero;
        private static int ownerMask;
        private static string ownerToken;
        private static SeasonProfileCosmetics.Decor ownerDecor;
        private static readonly string[] slots =
            { "helm", "gloves", "boots", "armor", "cape", "weapon", "offhand", "aura" };
        private static readonly string[] sets = { "emerald", "", "violet", "ember", "reaper", "gold" };
        /// <summary>
        /// Sits above the eight slot bits 0 to 7.
        /// </summary>
        internal const int UniversalCapeMask = 1 << 8;

        /// <summary>
        /// Parses ids of the form set:slot, where the set is fixed by the class. For class 0 the
        /// prefix is emerald, and emerald:boots has length 7 + 1 + 5 = 13 and matches slot index 2.
        /// </summary>
        private static int SlotIndex(PlayerClass cls, string itemId)
        {
            int set = (int)cls;
            if (set < 0 || set >= sets.Length || string.IsNullOrEmpty(sets[set]) || string.IsNullOrEmpty(itemId))
                return -1;
            string prefix = sets[set];
            // The length check keeps the colon index in range and rules out an empty slot part.
            if (itemId.Length <= prefix.Length + 1 || itemId[prefix.Length] != ':' || !itemId.StartsWith(prefix, StringComparison.Ordinal))
                return -1;
            for (int i = 0; i < slots.Length; i++)
            {
                string slot = slots[i];
                if (itemId.Length == prefix.Length + 1 + slot.Length
                    && string.CompareOrdinal(itemId, prefix.Length + 1, slot, 0, slot.Length) == 0)
                    return i;
            }
            return -1;
        }
        private static bool IsUniversalCape(PlayerClass cls, string itemId)
        {
            // Accepted even for a class whose set name is empty, so that class can still wear this
            // cape.
            return (int)cls >= 0 && (int)cls < sets.Length
                && string.Equals(itemId, UniversalCape, StringComparison.Ordinal);
        }
        public static bool CanRender(PlayerClass cls, string itemId)
        {
            // Ids known to SeasonProfileCosmetics.SlotFor also count as renderable, though Bit
            // gives them no bit.
            return IsUniversalCape(cls, itemId) || SlotIndex(cls, itemId) >= 0
                || SeasonProfileCosmetics.SlotFor(itemId) != null;
        }

        private static int Bit(PlayerClass cls, string slot, string itemId)
        {
            // The universal cape counts only when worn in the cape slot.
            if (IsUniversalCape(cls, itemId))
                return string.Equals(slot, "cape", StringComparison.Ordinal) ? UniversalCapeMask : 0;
            int index = SlotIndex(cls, itemId);
            // An item in the wrong slot gives 0: emerald:helm claimed under boots adds nothing.
            if (index < 0 || !string.Equals(slot, slots[index], StringComparison.Ordinal)) return 0;
            return 1 << index;
        }

        internal static int Selection(Player p)
        {
            if (!SameOwner(p))
            {
                return 0;
            }
            return ownerMask;
        }

        internal static SeasonProfileCosmetics.Decor Profile(Player p)
        {
            if (!SameOwner(p))
            {
                return default;
            }
            return ownerDecor;
        }

        // Decodes a room selection into this class's set bits and the listed ids.
        internal static int ReadRoomSelection(PlayerClass cls, Piece[] pieces,
                                              out SeasonProfileCosmetics.Decor decor)
        {
            int mask = 0;
            decor = default;
            // Null or more than 16 pieces yields mask 0 and default decor without reading any
            // piece.
            if (pieces == null || pieces.Length > 16) return mask;
            foreach (Piece raw in pieces)
            {
                if (raw == null) continue;
                mask |= Bit(cls, raw.slot, raw.itemId);
                // Every non-null piece reaches the decor, including ones that gave no bit.
                decor.Add(raw.slot, raw.itemId);
            }
            return mask;
        }

        private static bool SameOwner(Player player)
        {
            // The record is valid only while it belongs to the local player, outside trial, while
            // the player stays signed in with the seat held, and with the same character id and
            // token.
            return player && player == Player.I && owner == player && !Game.Trial && Online.SignedIn
                && !Online.SeatLost && ownerHero > 0 && ownerHero == Online.CharId
                && ownerToken == Online.Token;
        }

        internal static void Apply(Player p, Dictionary<string, string> equipped)
        {
            if (!p || p != Player.I)
            {
                return;
            }
            // A selection recorded for another player object counts as empty here.
            int previousMask = owner == p ? ownerMask : 0;
            SeasonProfileCosmetics.Decor previousDecor = owner == p ? ownerDecor : default;
            // Cleared first so that failing the conditions below leaves no selection at all.
            owner = null;
            ownerHero = ownerMask = 0;
            ownerToken = null;
            ownerDecor = default;
            // Only a signed-in, non-trial hero records a selection.
            if (!Game.Trial && Online.SignedIn && !Online.SeatLost && Online.CharId > 0
                && equipped != null)
            {
                owner = p;
                ownerHero = Online.CharId;
                ownerToken = Online.Token;
                foreach (KeyValuePair<string, string> claim in equipped)
                {
                    ownerMask |= Bit(p.cls, claim.Key, claim.Value);
                    ownerDecor.Add(claim.Key, claim.Value);
                }
            }
            // Republish when the bit mask or the public ids change, and rebuild
            // the visual when the mask or the dye changes.
            if (previousMask != ownerMask && owner)
            {
                Net.RefreshSeasonWardrobe();
            }
            else if (owner && !previousDecor.SamePublic(ownerDecor))
            {
                Net.RefreshSeasonWardrobe();
            }
            // Rebuilds even when the selection was cleared, if the mask changed. A dye change
            // matters only while some bit is set.
            if (previousMask != ownerMask
                || (ownerMask != 0 && previousDecor.dye != ownerDecor.dye))
            {
                p.RebuildVisual();
            }
        }

        // Drops the selection once the signed-in hero or session no longer matches it.
        internal static void ValidateOwner(Player p)
        {
            // Apply with null clears the record; for a player other than Player.I, Apply returns
            // early and nothing changes.
            if (owner == p && !SameOwner(p)) Apply(p, null);
        }
    }
}
