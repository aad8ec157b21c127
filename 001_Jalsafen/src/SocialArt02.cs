/*
 * Draws social cards, buttons, scene backdrops, icons, progress bars and switches from sheets
 * described by a JSON layout in Resources, falling back to SocialArt01 when an entry or its
 * texture is missing. The layout is read once, on the first Source call; entries are keyed by
 * name, and textures are keyed by file and loaded lazily. Nine stretches each entry using its
 * caps, in source pixels, and its borders, in screen pixels. Panel always delegates to
 * SocialArt01.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
   /// <summary>Cap-preserving, authored social surfaces and glyph atlas. Runtime drawing only crops and stretches supplied PNG slices.</summary>
   public static class SocialArt02 {
      /// <summary>
      /// One layout region: x, y, width and height are pixels in a textureWidth×textureHeight
      /// sheet, measured from the top; the caps are source-pixel slice sizes and the borders are
      /// screen-pixel slice sizes.
      /// </summary>
      [System.Serializable] sealed class Entry {
         public string name, file; public float x, y, width, height, textureWidth, textureHeight;
         public float capX = 40, capY = 40, borderX = 12, borderY = 12;
      }
      [System.Serializable] sealed class Atlas { public Entry[] entries; }
      /// <summary>
      /// Set before any reading, so a missing or unparseable layout is never retried and every draw
      /// falls back.
      /// </summary>
      static bool loaded;
      static readonly Dictionary<string,Entry> entries = new Dictionary<string,Entry>(System.StringComparer.Ordinal);
      static readonly Dictionary<string,Texture2D> textures = new Dictionary<string,Texture2D>(System.StringComparer.Ordinal);
      static readonly float[] dx=new float[4],dy=new float[4],sx=new float[4],sy=new float[4];
      public static readonly Color Ivory=Art.Hex("f4e6cb"),Muted=Art.Hex("b2afcf"),Violet=Art.Hex("d7a8ff"),Gold=Art.Hex("edc47c"),Ink=Art.Hex("262033");
      /// <summary>
      /// True only when these four entries and their textures all resolve; other keys are not
      /// checked.
      /// </summary>
      public static bool AuthoredAssetsReady { get { Entry e;Texture2D t; return Source("card",out e,out t)&&Source("pair",out e,out t)&&Source("scene-courtyard",out e,out t)&&Source("parchment",out e,out t); } }
      static void Load(){
         if(loaded)return;loaded=true;var asset=Resources.Load<TextAsset>("JalsafenArt/Social02/layout");if(!asset)return;
         // A parse error or a null entry list leaves the table empty.
         Atlas atlas;try{atlas=JsonUtility.FromJson<Atlas>(asset.text);}catch{return;}if(atlas?.entries==null)return;
         // Entries without a name or file, or with non-positive sizes, are dropped; a later entry
         // with the same name replaces an earlier one.
         foreach(var e in atlas.entries)if(e!=null&&!string.IsNullOrEmpty(e.name)&&!string.IsNullOrEmpty(e.file)&&e.width>0&&e.height>0&&
            e.textureWidth>0&&e.textureHeight>0)entries[e.name]=e;
      }
      static bool Source(string key,out Entry entry,out Texture2D texture){
         Load();texture=null;if(!entries.TryGetValue(key,out entry))return false;
         // Loads the file when it is not cached or has been destroyed; a failed load stores null,
         // so it is tried again on the next call.
         if(!textures.TryGetValue(entry.file,out texture)||!texture){texture=Resources.Load<Texture2D>("JalsafenArt/Social02/"+entry.file);textures[entry.file]=texture;}
         // Unity's bool conversion of the texture makes this false when the load failed.
         return texture;
      }
      static void Nine(Rect r,Entry e,Texture t){
         if(Event.current.type!=EventType.Repaint||r.width<=0||r.height<=0)return;
         float bx=Mathf.Min(e.borderX,r.width*.3f),by=Mathf.Min(e.borderY,r.height*.3f);
         dx[0]=r.x;dx[1]=r.x+bx;dx[2]=r.xMax-bx;dx[3]=r.xMax;dy[0]=r.y;dy[1]=r.y+by;dy[2]=r.yMax-by;dy[3]=r.yMax;
         // Caps are measured inward from both ends of the region: x=100, width=200, capX=40 in a
         // 1000 px sheet give .1, .14, .26, .3.
         sx[0]=e.x/e.textureWidth;sx[1]=(e.x+e.capX)/e.textureWidth;sx[2]=(e.x+e.width-e.capX)/e.textureWidth;sx[3]=(e.x+e.width)/e.textureWidth;
         sy[0]=e.y/e.textureHeight;sy[1]=(e.y+e.capY)/e.textureHeight;sy[2]=(e.y+e.height-e.capY)/e.textureHeight;sy[3]=(e.y+e.height)/e.textureHeight;
         for(int row=0;row<3;row++)for(int col=0;col<3;col++)
            GUI.DrawTextureWithTexCoords(new Rect(dx[col],dy[row],dx[col+1]-dx[col],dy[row+1]-dy[row]),t,new Rect(sx[col],1-sy[row+1],sx[col+1]-sx[col],sy[row+1]-sy[row]),true);
      }
      static bool Surface(Rect r,string key){
         // Returns false only when the art can't be found, so callers can fall back; it returns
         // true outside Repaint even though nothing is drawn.
         Entry e;Texture2D t;if(!Source(key,out e,out t))return false;Nine(r,e,t);return true;
      }
      public static void Panel(Rect r,bool compact=false){ SocialArt01.Panel(r,compact); }
      /// <summary>
      /// The parchment flag takes precedence over selected.
      /// </summary>
      public static void Card(Rect r,bool selected=false,bool parchment=false){ if(!Surface(r,parchment?"parchment":selected?"card-selected":"card")) SocialArt01.Row(r,selected); }
      public static void Button(Rect r,bool primary=false,float hover=0,bool enabled=true){
         // Disabled buttons are dimmed through GUI.color, which is restored at the end.
         var old=GUI.color;if(!enabled)GUI.color=old*new Color(.66f,.66f,.72f,.7f);
         if(!Surface(r,primary?"button-primary":"button"))SocialArt01.Row(r,primary,hover);
         // The hover overlay reuses the card-selected art with alpha scaled by hover; disabled
         // buttons get no overlay.
         if(enabled&&hover>0){GUI.color=new Color(old.r,old.g,old.b,old.a*hover);Surface(r,"card-selected");}
         GUI.color=old;
      }
      public static void PortraitFrame(Rect r,bool selected=false){ if(!Surface(r,selected?"card-selected":"portrait-frame"))SocialArt01.Row(r,selected); }
      public static void Stage(Rect r,string key="courtyard"){
         // Maps a few aliases to scene ids, then prefixes "scene-"; any other key is used
         // unchanged.
         string id=key==("scene-bond")?"bond":key==("scene-memory-rift")?"rift":key==("scene-memory-boss")?"colossus":key==("equipment-stage")?"courtyard":key;
         // The Card fallback runs before the Repaint check; Card checks the event itself.
         if(!Source("scene-"+id,out var e,out var source)){Card(r);return;}if(Event.current.type!=EventType.Repaint||r.width<=0||r.height<=0)return;
         var uv=new Rect(e.x/e.textureWidth,1-(e.y+e.height)/e.textureHeight,e.width/e.textureWidth,e.height/e.textureHeight);
         // srcAspect holds the destination rect's aspect; the UV is cropped about its centre to
         // match it. A 400×200 entry in a 100×100 rect halves the UV width and moves its x by a
         // quarter of the original width.
         float srcAspect=r.width/r.height,sheetAspect=e.width/e.height;
         if(srcAspect<sheetAspect){float w=uv.width*srcAspect/sheetAspect;uv.x+=(uv.width-w)*.5f;uv.width=w;}
         else{float h=uv.height*sheetAspect/srcAspect;uv.y+=(uv.height-h)*.5f;uv.height=h;}
         GUI.DrawTextureWithTexCoords(r,source,uv,true);
      }
      static string IconKey(string key){
         // Unmapped keys are used unchanged; the SocialArt01 fallback still gets the original key.
         switch(key){case "bond": case "bond-emblem": return "pair";case "badge1": return "tier1";
            case "badge2": return "tier2";case "badge3": return "tier3";case "badge4": return "tier4";
            case "boss": return "colossus";case "seal": return "tier1";case "equipment": return "equipment-public";
            case "friend": return "friend-request";case "social": case "group": return "party-invite";case "rank": return "trophy";default:return key;}
      }
      public static void Icon(Rect r,string key,Color color){
         if(Event.current.type!=EventType.Repaint)return;if(!Source(IconKey(key),out var e,out var t)){SocialArt01.Icon(r,key,color);return;}
         // Fits and centres the entry like SocialArt01.Icon; only color's alpha tints it.
         float scale=Mathf.Min(r.width/e.width,r.height/e.height);var dim=new Vector2(e.width,e.height)*scale;var old=GUI.color;GUI.color=old*new Color(1,1,1,color.a);
         GUI.DrawTextureWithTexCoords(new Rect(r.center-dim*.5f,dim),t,new Rect(e.x/e.textureWidth,1-(e.y+e.height)/e.textureHeight,e.width/e.textureWidth,e.height/e.textureHeight),true);
         GUI.color=old;
      }
      /// <summary>
      /// A 1 px line at the vertical centre across the full width.
      /// </summary>
      public static void Divider(Rect r){ if(Event.current.type!=EventType.Repaint)return;var old=GUI.color;GUI.color=old*new Color(.64f,.59f,.79f,.6f);GUI.DrawTexture(new Rect(r.x,r.center.y,r.width,1),Texture2D.whiteTexture);GUI.color=old; }
      public static void Progress(Rect r,float fill,Color? color=null){
         // The bar is a card with a fill inset 3 px and clamped to 0..1; width 106 with fill .5
         // draws 50 px.
         if(Event.current.type!=EventType.Repaint)return;Card(r);var old=GUI.color;GUI.color=old*(color??Violet);
         float w=Mathf.Max(0,(r.width-6)*Mathf.Clamp01(fill));GUI.DrawTexture(new Rect(r.x+3,r.y+3,w,Mathf.Max(0,r.height-6)),Texture2D.whiteTexture);GUI.color=old;
      }
      public static void Switch(Rect r,bool on,bool pending=false,bool enabled=true){
         // A disabled or pending switch is dimmed.
         if(Event.current.type!=EventType.Repaint)return;var old=GUI.color;if(!enabled||pending)GUI.color=old*new Color(.8f,.8f,.85f,.65f);
         // Fits the on or off art inside r; if the art is missing, it falls back to a row, primary
         // when the switch is on.
         if(Source(on?"switch-on":"switch-off",out var e,out var t)){float scale=Mathf.Min(r.width/e.width,r.height/e.height);var dim=new Vector2(e.width,e.height)*scale;
            GUI.DrawTextureWithTexCoords(new Rect(r.center-dim*.5f,dim),t,new Rect(e.x/e.textureWidth,1-(e.y+e.height)/e.textureHeight,e.width/e.textureWidth,e.height/e.textureHeight),true);}
         else SocialArt01.Row(r,on);
         GUI.color=old;
      }
   }
}
