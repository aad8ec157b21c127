/*
 * Builds and caches 48×48 point-filtered skill icon textures from the RGBA bytes that SkillArt16
 * paints, keyed by glyph, accent colour and tier. Get checks the on switch, answers from the
 * cache, stores null for glyphs SkillArt16 has no labels for, and empties the whole cache once it
 * holds 192 entries.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
public static class SkillIcon16 {
   static readonly Dictionary<(string,int,int),Texture2D>cache=new Dictionary<(string,int,int),Texture2D>();
   const int Capacity=192;
   public static bool On=>ItemLook16.On&&!LiveConfig.Off("skills16");
   /// <summary>
   /// A missing player or inventory, or an empty weapon slot, gives tier 0; rarity is clamped to
   /// 0..4, the same range Get clamps to.
   /// </summary>
   public static int WeaponTier(Player p){var w=p&&p.inv!=null?p.inv.Equipped(Slot.Weapon):null;return w==null?0:Mathf.Clamp((int)w.rarity,0,4);}
   public static Texture2D Get(string glyph,Color accent,int tier){
      if(!On||string.IsNullOrEmpty(glyph))return null;var a=(Color32)accent;tier=Mathf.Clamp(tier,0,4);
      // Alpha is left out of the key, so accents that differ only in alpha share a texture; for
      // example accent (255,0,0) packs to 255.
      var key=(glyph,a.r|a.g<<8|a.b<<16,tier);
      if(cache.TryGetValue(key,out var have))return have;
      if(SkillArt16.Labels(glyph)==null){cache[key]=null;return null;}
      // The cache is emptied all at once rather than one entry at a time, and the null entries
      // stored for unknown glyphs count toward the capacity.
      if(cache.Count>=Capacity)Clear();
      var edge=tier==0?Art.Hex("8b92a6"):Loot.RarityColor((Rarity)tier);
      var rgba=SkillArt16.Paint(glyph,a.r/255f,a.g/255f,a.b/255f,tier,edge.r,edge.g,edge.b);
      const int N=48;var px=new Color32[N*N];
      // The painted bytes are read top row first, 4 per pixel, and their rows are flipped because
      // SetPixels32 starts at the bottom row; source row 0 lands at index 47*48.
      for(int y=0;y<N;y++)for(int x=0;x<N;x++){int i=(y*N+x)*4;px[(N-1-y)*N+x]=new Color32(rgba[i],rgba[i+1],rgba[i+2],rgba[i+3]);}
      var t=new Texture2D(N,N,TextureFormat.RGBA32,false,false){name="skill16 "+glyph,filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp,hideFlags=HideFlags.DontSave};
      t.SetPixels32(px);t.Apply(false,true);cache[key]=t;return t;
   }
   static void Clear(){foreach(var kv in cache)if(kv.Value)Object.Destroy(kv.Value);cache.Clear();}
}
}
