/*
 * Declares the nested data shapes that Net keeps for pending machines, actions and props, activity
 * wire packets, drops and captures, plus a scope that sets the shared static activityOrigin for
 * the span of a using block. ActivityScope is the only type here with logic; the rest are plain
 * field holders. It swaps a new origin in when constructed and puts back the one it replaced when
 * disposed, so nested scopes unwind in order.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    public partial class Net : MonoBehaviour
    {
        public struct AuraStamp05 { public bool enabled; public int kills, combo; public float heardAt; }
        private enum DepthsPvpShape { Circle, Cone, Lane, Ground, Wall }
        private struct PendingMachine
        {
            public bool pending;
            public int value;
            public float duration;
            public float cooldown;
            public float pulse;
            public float at;
        }
        private struct PendingAction
        {
            public int caster, prop, action, target;
            public string hero;
            public Vector3 at, dir;
            public float until;
        }
        private struct ElyPendingMachine
        {
            public bool on;
            public int v;
            public float d, c, at;
        }
        private struct ElyPropWindow
        {
            public int owner, count;
            public float at;
        }
        private struct ElyPendingProp
        {
            public int owner, type, status;
            public Vector3 at;
            public float angle, length, radius, until, slow, slowSecs;
        }
        private struct PropWindow
        {
            public int owner, count;
            public float at;
        }
        private struct PendingProp
        {
            public Enemy owner;
            public int type, propId;
            public Vector3 at, dir;
            public float length, radius, until, power;
        }

        [Serializable]
        private class ActivityWire : ActivityPacket
        {
            public string day, sid, sk;
            public string id, c, q, grantId;
            public Activities.State state;
            public int eid, wi, mp, species, sh, ok, pending, px;
            public string pxe;
            public long serverNow;
            public ActivityQuestWire[] qs;
            public VipAuraAccount05.Progress progress;
        }
        /// <summary>
        /// Describes where an activity came from: its kind, entity, contract, hero and map, an
        /// optional live Enemy, and whether the source counts as shared.
        /// </summary>
        private sealed class ActivityOrigin
        {
            public string kind;
            public string source, contract;
            public int entity, hero;
            public MapId map;
            public Enemy enemy;
            public bool shared;
        }
        private sealed class ActivityDrop
        {
            public string id;
            public ActivityOrigin origin;
            public CharSave.SItem item;
            public int disposition, gold;
            public bool collected;
            public float made, sent;
        }
        private sealed class ActivityCapturePending
        {
            public int wild, species, hero;
            public bool shiny;
            public MapId map;
            public string id, account;
            public float made, sent;
        }
        /// <summary>
        /// Wrap work in a using block so that anything reading activityOrigin inside it sees this
        /// origin.
        /// </summary>
        private sealed class ActivityScope : IDisposable
        {
            /// <summary>
            /// The origin that was current at construction, kept so that Dispose can restore it.
            /// </summary>
            readonly ActivityOrigin previous;
            public ActivityScope(string kind, int entity, string contract, bool sharedSource)
            {
                previous = activityOrigin;
                activityOrigin = new ActivityOrigin { kind = kind, entity = entity, contract = contract, hero = Online.CharId, map = I ? I.roomMap : World.Map, shared = sharedSource };
                // Enemy origins whose net id resolves to a live Enemy attach that enemy and
                // replace the passed contract. A puppet without a shared identity gets a null
                // contract; any other enemy gets its activityInstance. The shared flag can be
                // raised here but never cleared.
                if (kind == "enemy" && Enemy.ByNet.TryGetValue(entity, out Enemy e) && e) { activityOrigin.enemy = e; activityOrigin.contract = e.puppet && !e.activitySharedIdentity ? null : e.activityInstance; activityOrigin.shared |= e.SharedLootObserved; }
            }
            /// <summary>
            /// Each scope restores exactly the origin it saw, so scopes must be disposed in reverse
            /// order of creation, as nested using blocks do.
            /// </summary>
            public void Dispose() { activityOrigin = previous; }
        }
    }
}
