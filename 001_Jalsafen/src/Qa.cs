namespace Jalsafen {
    // Test hooks; inert in this build.
    public static class QaElyToy {
        public static bool On => false;
    }

    public static class QaNav {
        /// <summary>
        /// Calls to Event are compiled away unless DRARIRA_QA or UNITY_EDITOR is defined.
        /// </summary>
        [System.Diagnostics.Conditional("DRARIRA_QA"), System.Diagnostics.Conditional("UNITY_EDITOR")]
        public static void Event(int kind, Enemy e) {
        }
        public static void EnsureOverlay() {
        }
    }

    public static class QaProf {
        public const long Now = 0L;
        // The profiler is compiled out of this build: sampling is off and every stamp is Now.
        public const bool On = false;
        public static long T() => Now;
        public enum S {
            EnemyUpdate,
            EnemyLate,
            MobMotion,
            Anatomy,
            Spawn,
            HumanRig,
            BeastRig,
            CreatureRig,
            SpawnLegacy,
            SpawnSignature,
            SpawnJoints,
            SpawnGround,
            SpawnRest,
            RemoteHero,
            Ghost,
            RemotePip,
            NavField,
            /// <summary>
            /// Count is the number of sections, not a section itself.
            /// </summary>
            Count,
        }
        public static void Add(S s, long start) {
        }
        public static void Frame() {
        }
        public static string Report() => "";
    }
}
