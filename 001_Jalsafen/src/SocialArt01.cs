/*
 * Draws social UI surfaces and icons with Unity IMGUI, preferring frame, button and icon sheets
 * loaded from Resources and falling back to 96×96 textures painted at runtime and cached per kind.
 * Every surface goes through the Nine overloads, which split both the target rect and a source
 * region into a 3×3 grid so the edges keep their size and the middle stretches. Loaded sheets stay
 * in static fields after the first successful load. Draw calls act only during Repaint events.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
/// <summary>
/// Player-social glyph language.  Runtime texture painting is
/// limited to tiny nine-slice control states.
/// </summary>
public static class SocialArt01 {
   /// <summary>
   /// Painted fallback surfaces keyed by kind; Surface checks an entry with Unity's bool test, so a
   /// destroyed texture is painted again.
   /// </summary>
   static readonly Dictionary<int,Texture2D>textures=new Dictionary<int,Texture2D>();
   static Texture2D frame01,icons01,buttons01;
   /// <summary>
   /// Four edge coordinates per axis, for the screen (dx, dy) and for UVs (sx, sy), reused by every
   /// Nine call rather than allocated per draw.
   /// </summary>
   static readonly float[]dx=new float[4],dy=new float[4],sx=new float[4],sy=new float[4];
   /// <summary>
   /// Pixel regions in the icon sheet, measured from its top-left corner in a 1536×1024 space; Icon
   /// turns them into UVs.
   /// </summary>
   static readonly Dictionary<string,Rect>iconRects=new Dictionary<string,Rect>{
      {"social",new Rect(115,116,420,284)},{"friend",new Rect(612,112,372,286)},
      {"inspect",new Rect(1080,92,340,312)},{"bond",new Rect(130,416,338,329)},
      {"rank",new Rect(600,428,335,298)},{"vip",new Rect(1065,424,355,311)},
      {"live",new Rect(108,744,354,280)},{"more",new Rect(602,799,334,150)},
      {"close",new Rect(1081,740,330,284)}};
   public static readonly Color Ivory=Art.Hex("f4e5c7"),Muted=Art.Hex("a8a6c5"),Violet=Art.Hex("d3a9ff"),Gold=Art.Hex("e4ba69"),Mint=Art.Hex("89d8b3");

   // kind: 0 parchment, 1 dark row, 2 violet row, 3 portrait, 4/5 hover glow.
   static Texture2D Surface(int kind){
      if(textures.TryGetValue(kind,out var have)&&have)return have;
      var px=new Color32[96*96];Color32 clear=new Color32(0,0,0,0);
      var fill=kind==2?Art.Hex("38116d"):kind==5?Art.Hex("4b217e"):kind==4?Art.Hex("17263a"):Art.Hex("0b1423");
      Color32 f32=fill;
      for(int y=0;y<96;y++)for(int x=0;x<96;x++){
         // The distance to the nearest border picks the ring colours: bands 0-1, 2, 3 and 6 get
         // border tones, and other bands keep the fill.
         int edge=Mathf.Min(new[]{x,y,95-x,95-y});
         // Each corner is cut diagonally: a pixel stays transparent when its distances to both
         // sides of a corner add up to less than 5, so (0,4) is clear and (0,5) is not.
         bool corner=x+y<5||x+(95-y)<5||95-x+y<5||95-x+(95-y)<5;
         Color32 c=corner?clear:f32;
         if(!corner&&edge<=1)c=Art.Hex("050910");
         else if(!corner&&edge==2)c=kind==0||kind==3?Gold:(kind==2||kind==5?Art.Hex("f1c5ff"):(kind==4?Art.Hex("c2a8eb"):Art.Hex("76819c")));
         else if(!corner&&edge==3)c=kind==2||kind==5?Art.Hex("a533e9"):(kind==4?Art.Hex("71558c"):(kind==3?Art.Hex("796044"):Art.Hex("29374d")));
         else if(!corner&&edge==6)c=kind==0?Art.Hex("34435b"):(kind==2?Art.Hex("6e16ad"):Art.Hex("202c42"));
         int ax=Mathf.Min(x,95-x),ay=Mathf.Min(y,95-y);
         // Parchment only: a corner ornament inside the triangle ax+ay<24, at least 3 px in from
         // each side, shaded by distance; for example ax=10, ay=12 sums to 22 and takes the
         // darkest tone, 19 to 21 takes the middle tone, and smaller sums take Ivory.
         if(kind==0&&!corner&&ax>=3&&ay>=3&&ax+ay<24)c=ax+ay>21?Art.Hex("9d7154"):ax+ay>18?Art.Hex("d7b68c"):Ivory;
         // Two dots per corner, mirrored into all four corners through ax and ay.
         if(kind==0&&!corner&&((ax==7&&ay==10)||(ax==10&&ay==7)))c=Art.Hex("7a5a48");
         px[y*96+x]=c;
      }
      have=new Texture2D(96,96,TextureFormat.RGBA32,false){name="Social01 / "+kind,filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp,hideFlags=HideFlags.HideAndDontSave};
      have.SetPixels32(px);have.Apply(false,true);textures[kind]=have;return have;
   }
   public static void Panel(Rect r,bool mobile=false){
      if(!frame01)frame01=Resources.Load<Texture2D>("JalsafenArt/Social01/frame");
      // The frame sits in a 1024×1536 sheet; its caps are 160×180 source pixels, drawn 30 or 48
      // screen pixels wide.
      if(frame01) Nine(r,frame01,new Rect(44,88,934,1340),1024,1536,160,180,mobile?30:48);
      else Nine(r,Surface(0),22);
   }
   public static void Row(Rect r,bool primary=false,float hover=0){
      // Rows at least 60 px tall get a 12 px border, shorter rows get 8.
      int b=r.height>=60?12:8;Nine(r,Surface(primary?2:1),b);
      // Hover lays the glow surface (4, or 5 for primary) over the row, with alpha scaled by
      // hover×0.65; GUI.color is restored afterwards.
      if(hover>0f){var old=GUI.color;GUI.color=new Color(old.r,old.g,old.b,old.a*hover*0.65f);Nine(r,Surface(primary?5:4),b);GUI.color=old;}
   }
   public static void Portrait(Rect r)=>Nine(r,Surface(3),8);
   // Named primary/alternate action button; runtime styling is only a
   // subtle hover wash.
   public static void MainAction(Rect r,bool primary,float hover,bool mobile){
      if(!buttons01)buttons01=Resources.Load<Texture2D>("JalsafenArt/Social01/buttons");
      if(!buttons01){Row(r,primary,hover);return;}
      // The primary and alternate buttons are separate horizontal bands of the 1536×1024 sheet, at
      // y 109 and y 412; mobile uses smaller screen borders.
      Nine(r,buttons01,new Rect(75,primary?109:412,1386,primary?226:225),1536,1024,170,64,mobile?20:26,mobile?10:12);
      // The hover band at y 711 is drawn over the button with alpha scaled by hover.
      if(hover>0f){var old=GUI.color;GUI.color=new Color(old.r,old.g,old.b,old.a*hover);Nine(r,buttons01,new Rect(75,711,1386,224),1536,1024,170,64,mobile?20:26,mobile?10:12);GUI.color=old;}
   }
   public static void Footer(Rect r,float hover){
      // Drawn only when the rect is at least 220 wide: two 1 px lines, each 16% of the width,
      // inset 8 px from either side at the vertical centre; alpha runs from .5 to .9 as hover goes
      // from 0 to 1.
      if(Event.current.type!=EventType.Repaint||r.width<220)return;var old=GUI.color;GUI.color=old*new Color(.65f,.59f,.77f,.5f+hover*.4f);
      GUI.DrawTexture(new Rect(r.x+8,r.center.y,r.width*.16f,1),Texture2D.whiteTexture);GUI.DrawTexture(new Rect(r.xMax-r.width*.16f-8,r.center.y,r.width*.16f,1),Texture2D.whiteTexture);GUI.color=old;
   }
   static void Nine(Rect r,Texture t,float border){
      if(Event.current.type!=EventType.Repaint||r.width<=0||r.height<=0)return;
      // Uses the whole texture as the source, with caps in source pixels equal to the screen
      // border, so Surface(0) with border 22 takes 22 px caps from the 96 px texture.
      Nine(r,t,new Rect(0,0,t.width,t.height),t.width,t.height,border,border,border);
   }
   // Crop a source region from an existing sheet and stretch it as nine slices.
   static void Nine(Rect r,Texture t,Rect source,float originalW,float originalH,float sourceX,float sourceY,float border){
      Nine(r,t,source,originalW,originalH,sourceX,sourceY,border,border);
   }
   static void Nine(Rect r,Texture t,Rect source,float originalW,float originalH,float sourceX,float sourceY,float borderX,float borderY){
      // The screen border is capped at 30% of each side so the slices never overlap; a 40 px wide
      // rect with border 22 gets bx = 12, while the source caps stay as given.
      if(Event.current.type!=EventType.Repaint||r.width<=0||r.height<=0)return;float bx=Mathf.Min(borderX,r.width*.3f),by=Mathf.Min(borderY,r.height*.3f);
      dx[0]=r.x;dx[1]=r.x+bx;dx[2]=r.xMax-bx;dx[3]=r.xMax;dy[0]=r.y;dy[1]=r.y+by;dy[2]=r.yMax-by;dy[3]=r.yMax;
      // Source pixels, measured from the top, become normalised fractions of the sheet size.
      sx[0]=source.x/originalW;sx[1]=(source.x+sourceX)/originalW;sx[2]=(source.xMax-sourceX)/originalW;sx[3]=source.xMax/originalW;sy[0]=source.y/originalH;sy[1]=(source.y+sourceY)/originalH;sy[2]=(source.yMax-sourceY)/originalH;sy[3]=source.yMax/originalH;
      for(int row=0;row<3;row++)for(int col=0;col<3;col++)
         GUI.DrawTextureWithTexCoords(new Rect(dx[col],dy[row],dx[col+1]-dx[col],dy[row+1]-dy[row]),t,new Rect(sx[col],1-sy[row+1],sx[col+1]-sx[col],sy[row+1]-sy[row]),true);
   }
   public static void Icon(Rect r,string key,Color color){
      if(Event.current.type!=EventType.Repaint)return;
      if(!icons01)icons01=Resources.Load<Texture2D>("JalsafenArt/Social01/icons");
      if(icons01&&iconRects.TryGetValue(key,out var src)){
         // Fits the icon inside r, keeping its aspect, and centres it; "friend" (372×286) in a
         // 100×100 rect scales by about .269, to about 100×77.
         float scale=Mathf.Min(r.width/src.width,r.height/src.height);Vector2 dim=src.size*scale;Rect draw=new Rect(r.center-dim*.5f,dim);
         // Only the alpha of color is used, and the tint keeps the current GUI.color.
         var old=GUI.color;GUI.color=old*new Color(1,1,1,color.a);
         GUI.DrawTextureWithTexCoords(draw,icons01,new Rect(src.x/1536,1-src.yMax/1024,src.width/1536,src.height/1024),true);GUI.color=old;return;}
      // Reached when the sheet is missing or the key has no region.
      PauseMenuArt.Icon(r,key,color);
   }
}}
