/*
 * Builds the GPU resources for one VIP aura preview: a 128×128 repeating noise texture loaded from
 * raw RGBA data in linear space, and a mesh whose UVs carry per-vertex parameters. The mesh is two
 * 25×49 cylinder shells, one quad and eight four-vertex cards, and UV z tags each group as 0–1, 2
 * or 3.
 */
using UnityEngine;
namespace Jalsafen{internal static class VipAuraPreviewGeometry03{
internal static Texture2D Noise(){var t=new Texture2D(128,128,TextureFormat.RGBA32,false,true);t.name="VIP aura03 original128 noise";t.filterMode=FilterMode.Bilinear;t.wrapMode=TextureWrapMode.Repeat;t.anisoLevel=0;t.hideFlags=HideFlags.HideAndDontSave;t.LoadRawTextureData(VipAuraPreviewNoise03.RgbaTopDown);t.Apply(false,true);return t;}
/// <summary>
/// Each shell adds 25 × 49 = 1225 vertices, since the seam column repeats, and 24 × 48 quads; the
/// total of 2450 + 4 + 32 = 2486 vertices and 13878 indices is checked below.
/// </summary>
internal static Mesh Mesh(){var v=new Vector3[2486];var p=new Vector3[2486];var ix=new int[13878];int n=0,b=0;for(int shell=0;shell<2;shell++){int start=n;for(int ring=0;ring<25;ring++)for(int column=0;column<=48;column++)v[n++]=new Vector3(column/48f*Mathf.PI*2f,ring/24f,shell);for(int ring=0;ring<24;ring++)for(int column=0;column<48;column++){int a=start+ring*49+column;Quad(ix,ref b,a,a+1,a+50,a+49);}}
int quad=n;v[n++]=new Vector3(-1,-1,2);v[n++]=new Vector3(1,-1,2);v[n++]=new Vector3(1,1,2);v[n++]=new Vector3(-1,1,2);Quad(ix,ref b,quad,quad+1,quad+2,quad+3);
for(int i=0;i<8;i++){int start=n;for(int j=0;j<4;j++)v[n++]=new Vector3(i,j,3);Quad(ix,ref b,start,start+1,start+3,start+2);}
if(n!=2486||b!=ix.Length)throw new System.InvalidOperationException("VIP aura03 mesh budget mismatch.");
// Every vertex, including the quad and the cards, gets a cylinder position of radius 0.8 and
// height 2.6 derived from its UV.
for(int i=0;i<2486;i++)p[i]=new Vector3(Mathf.Cos(v[i].x)*0.8f,v[i].y*2.6f,Mathf.Sin(v[i].x)*0.8f);
// Bounds are set explicitly, and UploadMeshData(true) releases the CPU copy after upload.
var m=new Mesh();m.name="VIP aura03 close flowing2486";m.hideFlags=HideFlags.HideAndDontSave;m.vertices=p;m.SetUVs(0,v);m.triangles=ix;m.bounds=new Bounds(new Vector3(0,1.35f,0),new Vector3(2.6f,3f,2.6f));m.UploadMeshData(true);return m;}
static void Quad(int[] indices,ref int cursor,int a,int b,int c,int d){indices[cursor++]=a;indices[cursor++]=b;indices[cursor++]=c;indices[cursor++]=a;indices[cursor++]=c;indices[cursor++]=d;}
}}
