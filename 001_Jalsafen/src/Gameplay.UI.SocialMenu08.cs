/*
 * Draws the party-invite artwork for immediate-mode GUI from one atlas, loaded lazily from
 * Resources, by mapping pixel rectangles of a 1536 by 1024 sheet into UVs. Banner, Chip and Button
 * fall back to PartyLootArt06 drawing when the atlas is missing, and the drawing helpers do
 * nothing outside repaint events. Nine-slice drawing reuses four static coordinate arrays that
 * each call overwrites, and Hourglass builds a small texture on first use and keeps it.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    public static class SocialInviteArt08
    {
        private static readonly Rect Cloth = new Rect(220, 110, 1092, 263), LeftEnd = new Rect(28, 459, 180, 480), RightEnd = new Rect(267, 459, 180, 480);
        private static readonly Rect DarkButton = new Rect(839, 560, 665, 165), VioletButton = new Rect(839, 747, 665, 169);
        private static Texture2D atlas, hourglass;
        /// <summary>
        /// Set on the first load attempt, so a missing resource leaves atlas null for the whole
        /// session and is not tried again.
        /// </summary>
        private static bool checkedAtlas;
        private static readonly float[] dx = new float[4], dy = new float[4], sx = new float[4], sy = new float[4];

        public static bool ArtworkReady { get { Load(); return atlas != null; } }
        public static Vector2 ArtworkSize { get { Load(); return atlas != null ? new Vector2(atlas.width, atlas.height) : Vector2.zero; } }
        private static void Load()
        {
            if (checkedAtlas) return; checkedAtlas = true;
            atlas = Resources.Load<Texture2D>("JalsafenArt/PartyInvite08/atlas");
        }
        private static void Fill(Rect r,Color c){
            if(Event.current.type!=EventType.Repaint)return; var old=GUI.color;GUI.color=old*c;GUI.DrawTexture(r,Texture2D.whiteTexture);GUI.color=old;
        }
        private static void Source(Rect r,Rect source)
        {
            if(Event.current.type!=EventType.Repaint || r.width<=0||r.height<=0)return;
            // Source rects count from the atlas's top-left and are flipped into UVs, e.g. Cloth
            // (220,110,1092,263) gives u 0.143, v 1-373/1024 = 0.636, width 0.711, height 0.257.
            Load(); if(atlas!=null)GUI.DrawTextureWithTexCoords(r,atlas,new Rect(source.x/1536f,1f-source.yMax/1024f,source.width/1536f,source.height/1024f),true);
        }
        private static void Nine(Rect r,Rect source,float border)
        {
            if(Event.current.type!=EventType.Repaint)return;Load();if(atlas==null)return;
            // Destination borders shrink to at most 20% of width and 30% of height so small rects
            // keep a middle cell, e.g. 200 by 50 with border 12 keeps 12 by 12, while source
            // borders stay 64 by 42 atlas pixels.
            float bx=Mathf.Min(border,r.width*.2f),by=Mathf.Min(border,r.height*.3f),sbx=64f,sby=42f;
            dx[0]=r.x;dx[1]=r.x+bx;dx[2]=r.xMax-bx;dx[3]=r.xMax;dy[0]=r.y;dy[1]=r.y+by;dy[2]=r.yMax-by;dy[3]=r.yMax;
            sx[0]=source.x;sx[1]=source.x+sbx;sx[2]=source.xMax-sbx;sx[3]=source.xMax;sy[0]=source.y;sy[1]=source.y+sby;sy[2]=source.yMax-sby;sy[3]=source.yMax;
            for(int y=0;y<3;y++)for(int x=0;x<3;x++)
                GUI.DrawTextureWithTexCoords(new Rect(dx[x],dy[y],dx[x+1]-dx[x],dy[y+1]-dy[y]),atlas,
                    new Rect(sx[x]/1536f,1f-sy[y+1]/1024f,(sx[x+1]-sx[x])/1536f,(sy[y+1]-sy[y])/1024f),true);
        }
        /// <summary>
        /// Keeps end caps at their 180:480 source aspect, so a banner 160 high gets 60-wide caps.
        /// </summary>
        public static float EndWidth(Rect r){return r.height*180f/480f;}
        public static void Banner(Rect r)
        {
            if(Event.current.type!=EventType.Repaint)return;Load();if(atlas==null){PartyLootArt06.PanelModal(r);return;}
            float end=EndWidth(r),edge=Mathf.Max(1f,r.height/160f),top=r.y+r.height*.075f,bottom=r.yMax-r.height*.075f;
            Fill(new Rect(r.x+5,r.y+7,r.width-5,r.height-4),new Color(0,0,0,.32f));
            // The cloth is inset by 45% of a cap width on each side so it runs under the caps,
            // which are drawn after it and cover its ends.
            Rect g=new Rect(r.x+end*.45f,top,r.width-end*.9f,bottom-top);Source(g,Cloth);
            Fill(new Rect(g.x,top-edge,g.width,edge),Art.Hex("efc77e"));Fill(new Rect(g.x,top+edge,g.width,edge),Art.Hex("4f3d28"));
            Fill(new Rect(g.x,bottom,g.width,edge),Art.Hex("efc77e"));Fill(new Rect(g.x,bottom-edge*2,g.width,edge),Art.Hex("493828"));
            Source(new Rect(r.x,r.y,end,r.height),LeftEnd);Source(new Rect(r.xMax-end,r.y,end,r.height),RightEnd);
        }
        public static void Chip(Rect r){if(!ArtworkReady){PartyLootArt06.InfoStrip(r);return;}Nine(r,DarkButton,6);}
        public static void Button(Rect r,bool primary,bool enabled,float hover)
        {
            if(!ArtworkReady){PartyLootArt06.Action(r,primary,enabled,hover);return;}
            var old=GUI.color;if(!enabled)GUI.color=old*new Color(.6f,.58f,.66f,.8f);
            // The border follows height but stays within 7 to 12, e.g. height 50 gives 9; hover
            // adds a frame whose alpha is hover times 0.35.
            Nine(r,primary?VioletButton:DarkButton,Mathf.Clamp(r.height*.18f,7,12));if(enabled&&hover>0){GUI.color=old*new Color(1,1,1,hover*.35f);PartyLootArt06.RuleFrame(r,true,0);}GUI.color=old;
        }
        public static void Hourglass(Rect r)
        {
            if(Event.current.type!=EventType.Repaint)return;
            // The 32 by 32 texture is built once and cached; pixel rows follow Texture2D order,
            // with row 0 at the bottom.
            if(hourglass==null){
                var pixels=new Color32[32*32];
                for(int y=0;y<32;y++)for(int x=0;x<32;x++){
                    bool frame=((y>=26&&y<=28)||(y>=3&&y<=5))&&x>=7&&x<=25;
                    bool crossing=y>=6&&y<=25&&(Mathf.Abs(x-(y<16?y-1:31-y))<=1||Mathf.Abs(x-(y<16?32-y:y))<=1);
                    bool bulb=(y>=7&&y<=12&&Mathf.Abs(x-16)<=y-6)||(y>=19&&y<=23&&Mathf.Abs(x-16)<=24-y)||(x==16&&y>=13&&y<=18);
                    pixels[y*32+x]=frame||crossing||bulb?(Color32)(x<16?Art.Hex("ffe6a8"):Art.Hex("ce963b")):new Color32();
                }
                hourglass=new Texture2D(32,32,TextureFormat.RGBA32,false){name="Invite08 hourglass",filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp,hideFlags=HideFlags.HideAndDontSave};
                // Passing true as the second Apply argument uploads the pixels and drops the CPU
                // copy, so the texture cannot be edited later.
                hourglass.SetPixels32(pixels);hourglass.Apply(false,true);
            }
            GUI.DrawTexture(r,hourglass,ScaleMode.ScaleToFit,true);
        }
    }
}
