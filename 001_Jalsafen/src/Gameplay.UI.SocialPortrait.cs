/*
 * Caches still character portraits as render textures, keyed by a string of profile fields, a look
 * hash and the pixel size. Request returns a ready texture on a hit and null otherwise; on a miss
 * it snapshots a filtered copy of the profile, allocates the texture and queues the entry.
 * LateUpdate drains the queue, rendering at most one portrait per frame while the social menu is
 * visible and the application has focus. The pool holds up to twelve entries and evicts the least
 * recently requested.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;

namespace Jalsafen
{
    public static class SocialPortraitIdentity02
    {
        /// <summary>
        /// Folds appearance values, the inspect flag and up to eight equipped items into one int,
        /// with item data counted only when inspect is allowed. Null items, names and stat lists
        /// mix -1 and lengths go in before contents, so a missing or shifted element changes the
        /// result.
        /// </summary>
        public static int LookHash(SocialProfile profile)
        {
            if(profile==null)return 0;
            unchecked{
                int hash=17;
                if(profile.appearance!=null)foreach(var value in profile.appearance)Mix(ref hash,value);
                Mix(ref hash,profile.inspectAllowed?1:0);
                if(profile.inspectAllowed&&profile.equipped!=null)for(int s=0;s<Mathf.Min(8,profile.equipped.Length);s++){
                    var item=profile.equipped[s];
                    if(item==null){Mix(ref hash,-1);continue;}
                    Mix(ref hash,item.slot);Mix(ref hash,item.ilvl);Mix(ref hash,item.rar);Mix(ref hash,item.pow);
                    Mix(ref hash,item.tier);Mix(ref hash,item.fc);Mix(ref hash,item.any?1:0);Mix(ref hash,item.appearanceBase);
                    Mix(ref hash,item.k);Mix(ref hash,item.r.GetHashCode());Mix(ref hash,item.g.GetHashCode());
                    Mix(ref hash,item.b.GetHashCode());Mix(ref hash,item.a.GetHashCode());Mix(ref hash,item.n?.Length??-1);
                    if(item.n!=null)foreach(var c in item.n)Mix(ref hash,c);
                    Mix(ref hash,item.st?.Length??-1);
                    if(item.st!=null)foreach(var stat in item.st){
                        if(stat==null){Mix(ref hash,-1);continue;}
                        Mix(ref hash,stat.s);Mix(ref hash,stat.v.GetHashCode());Mix(ref hash,stat.imp?1:0);
                    }
                }
                return hash;
            }
        }
        /// <summary>
        /// Wraps on overflow; from the seed 17, mixing 1 gives 17*31+1 = 528.
        /// </summary>
        private static void Mix(ref int hash,int value){unchecked{hash=hash*31+value;}}
    }

    [DefaultExecutionOrder(245)]
    public sealed class SocialPortraitPool02 : MonoBehaviour
    {
        private const int Capacity=12;
        private sealed class Entry{
            /// <summary>
            /// used holds the clock value of the entry's latest request and drives eviction; recipe
            /// and remote are needed only until rendering.
            /// </summary>
            public int account,stamp;public long used;public string key;public bool bust,ready,failed;
            public RenderTexture texture;public SocialProfile recipe;public RemotePlayer remote;
        }
        private readonly List<Entry> entries=new List<Entry>(Capacity);
        private readonly Queue<Entry> queue=new Queue<Entry>(Capacity);
        private SocialHeroStage01 renderer02;
        private int lastFrame=-1;
        private long clock;
        public int Count{get{return entries.Count;}}
        public int RenderedCount{get;private set;}

        public Texture Request(SocialProfile profile,Rect r,bool bust,float density)
        {
            if(profile==null||profile.accountId<=0||profile.classId<0||profile.classId>4)return null;
            RemotePlayer remote=null;
            // Picks a non-guest remote player with the same class and an account name equal
            // ignoring case; its id and appearance revision then enter the key.
            if(!string.IsNullOrEmpty(profile.account))foreach(var candidate in Net.Remotes.Values)
                if(candidate&&!candidate.guest&&(int)candidate.cls==profile.classId&&string.Equals(candidate.accountName,profile.account,StringComparison.OrdinalIgnoreCase))
                {remote=candidate;break;}
            bool hasAppearance=ReferenceAppearance.Valid(1,profile.appearance);
            bool inspectRecipe=profile.inspectAllowed&&profile.equipped!=null&&profile.equipped.Length>0;
            if(!hasAppearance&&remote==null&&!inspectRecipe)return null;
            // Pixel size rounds up to a multiple of 16 and is clamped, e.g. width 100 at density
            // 1.5 gives 150, then 160; height 200 gives 304, capped to 256 for a bust.
            int width=Mathf.Clamp(Mathf.CeilToInt(r.width*density/16f)*16,96,bust?224:512);
            int height=Mathf.Clamp(Mathf.CeilToInt(r.height*density/16f)*16,96,bust?256:640);
            int look=SocialPortraitIdentity02.LookHash(profile);
            string key=profile.accountId+":"+profile.charId+":"+profile.classId+":"+profile.level+":"+look+":"+(remote!=null?remote.id+":"+remote.AppearanceRevision:"")+":"+width+":"+height+":"+bust;
            // A hit refreshes recency; a queued or failed entry still returns null, and a failed
            // one is never queued again.
            foreach(var existing in entries)if(existing.key==key){existing.used=++clock;return existing.ready?existing.texture:null;}
            if(entries.Count>=Capacity){
                Entry evict=entries[0];foreach(var x in entries)if(x.used<evict.used)evict=x;Remove(evict);
            }
            // The recipe copies the appearance and filtered equipment, so later changes to the
            // caller's profile do not reach the queued render.
            var entry=new Entry{account=profile.accountId,key=key,bust=bust,used=++clock,remote=remote,
                recipe=new SocialProfile{accountId=profile.accountId,charId=profile.charId,account=profile.account,classId=profile.classId,
                    level=profile.level,inspectAllowed=profile.inspectAllowed,appearance=hasAppearance?(int[])profile.appearance.Clone():null,
                    equipped=inspectRecipe?PublicEquipment(profile.equipped):null},
                texture=new RenderTexture(width,height,24,RenderTextureFormat.ARGB32){name="Social02 static portrait",filterMode=FilterMode.Point,hideFlags=HideFlags.DontSave}};
            entry.texture.Create();entries.Add(entry);queue.Enqueue(entry);return null;
        }
        private void LateUpdate()
        {
            // Runs at most once per frame and holds off rendering while the social menu is hidden
            // or the app is unfocused.
            if(lastFrame==Time.frameCount||!Hud.I||!Hud.I.SocialMenuVisible||!Application.isFocused)return;
            lastFrame=Time.frameCount;
            while(queue.Count>0)
            {
                // Remove leaves the queue untouched, so entries evicted or invalidated after
                // queuing are skipped here.
                var entry=queue.Dequeue();if(!entries.Contains(entry))continue;
                if(renderer02==null)renderer02=gameObject.AddComponent<SocialHeroStage01>();
                entry.ready=renderer02.RenderPublicOnce02(entry.recipe,entry.remote,entry.texture,entry.bust);entry.failed=!entry.ready;entry.recipe=null;entry.remote=null;
                // A failed render ends this frame's work; a success returns at once, so only one
                // portrait renders per frame.
                if(!entry.ready)break;
                RenderedCount++;return;
            }
        }
        public void Clear()
        {
            queue.Clear();foreach(var entry in entries)if(entry.texture){entry.texture.Release();Destroy(entry.texture);}
            entries.Clear();if(renderer02)renderer02.Discard();
        }
        public void InvalidateAccount(int account)
        {
            // Walks backwards because Remove shrinks the list.
            for(int i=entries.Count-1;i>=0;i--)if(entries[i].account==account){Remove(entries[i]);}
        }
        private void Remove(Entry entry)
        {
            entries.Remove(entry);if(entry.texture){entry.texture.Release();Destroy(entry.texture);}entry.recipe=null;entry.remote=null;
        }
        private void OnDestroy(){Clear();if(renderer02)Destroy(renderer02);}
        public static CharSave.SItem[] PublicEquipment(CharSave.SItem[] source)
        {
            var result=new List<CharSave.SItem>(8);var seen=new HashSet<int>();
            if(source==null)return result.ToArray();
            foreach(var item in source)
            {
                if(result.Count>=8)break;
                // Keeps the first valid item per slot, up to eight, dropping items with undefined
                // enum values, item level below 1 or non-finite color channels.
                if(item==null||!Enum.IsDefined(typeof(Slot),item.slot)||seen.Contains(item.slot)||item.ilvl<1||
                    !Enum.IsDefined(typeof(Rarity),item.rar)||!Enum.IsDefined(typeof(Power),item.pow)||
                    !Enum.IsDefined(typeof(PlayerClass),item.fc)||!Finite(item.r)||!Finite(item.g)||
                    !Finite(item.b)||!Finite(item.a))continue;
                // The JSON round trip makes a deep copy, so marking it equipped and clearing sh
                // and gr leaves the source item unchanged.
                var clone=JsonUtility.FromJson<CharSave.SItem>(JsonUtility.ToJson(item));
                clone.eq=true;clone.sh=clone.gr=false;
                if(clone.st!=null){
                    var stats=new List<CharSave.SStat>();
                    foreach(var stat in clone.st)
                        if(stat!=null&&Enum.IsDefined(typeof(Stat),stat.s)&&Finite(stat.v))stats.Add(stat);
                    clone.st=stats.ToArray();
                }
                seen.Add(item.slot);result.Add(clone);
            }
            return result.ToArray();
        }
        private static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
    }
}
