using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // Skeletal Cubee model built from bundled assets:
    // Resources/Pets/cubee_{id}.asset is a TextAsset whose bytes are JSON,
    // either plain or sealed with an XOR keystream (see Unseal).
    //   Asset files:  Resources/Pets/cubee_{id}.asset (TextAsset JSON contract below)
    //   JSON contract:
    //     { "id":"fire", "frames":2, "frameTime":0.2, "tex":"<base64 PNG atlas: frames rows>",
    //       "icon":{ "box":[x0,y0,x1,y1], "l":[ 8 floats per layer ] },
    //       "bones":[ { "name":"body", "parent":-1,
    //         "pos":[0.0,0.0,0.0], "rot":[0.0,0.0,0.0],
    //         "verts":[ x,y,z, ... ], "uvs":[ u,v, ... ], "tris":[ i,j,k, ... ] }, ... ],
    //       "anims":[ { "name":"idle", "len":1.6, "loop":1,
    //         "tracks":[ { "bone":0, "ch":0, "t":[0.0,0.8],
    //           "vi":[1,1,1], "vo":[1,1,1], "ip":[2,2] }, ... ] }, ... ] }
    //     ch: 0=rotation(deg eulers), 1=position, otherwise scale; interp: 0=linear 1=smooth 2=step.
    //     pos/rot on a bone are its rest transform; tris omitted or empty -> pure transform node.
    public class CubeeModel : MonoBehaviour
    {
        const float OutlineWidth = 0.024f;
        static Shader shader;

        // ---------------- sealed-asset helpers ----------------

        [System.Serializable] class FileData
        {
            public string id;
            public int frames;
            public float frameTime;
            public string tex;
            public IconData icon;
            public BoneData[] bones;
            public AnimData[] anims;
        }
        [System.Serializable] class IconData
        {
            public float[] box;   // [x0, y0, x1, y1] icon bounds
            public float[] l;     // 8 floats per layer: x0, y0, x1, y1, u0, v0, u1, v1
        }
        [System.Serializable] class BoneData
        {
            public string name;
            public int parent;
            public float[] pos, rot, verts, uvs;
            public int[] tris;
        }
        [System.Serializable] class AnimData
        {
            public string name;
            public float len;
            public int loop;
            public Track[] tracks;
        }
        [System.Serializable] class Track
        {
            public int bone, ch;
            public float[] t, vi, vo;
            public int[] ip;
        }
        class Asset
        {
            public FileData data;
            public Texture2D tex;
            public Texture2D mask;     // lazily-built white-RGB version of tex for DrawIconFlat
            public Texture2D hued;     // lazily-built recoloured copy for DrawIconHue
            public float huedBy;       // the hue that `hued` currently holds
            public Mesh[] meshes, outlines;
            public readonly Dictionary<string, AnimData> anims = new Dictionary<string, AnimData>();
        }
        // Ink outline as its own mesh: the same triangles pushed outward along
        // their per-vertex (smooth) normals. Vertices are welded across faces by
        // position so creases stay as smooth as the visible shell.
        static Mesh OutlineOf(Mesh m)
        {
            Vector3[] verts = m.vertices, normals = m.normals;
            int[] tris = m.triangles;
            var smooth = new Dictionary<Vector3Int, Vector3>();
            // Positions are quantised to 1/2000 units so that split vertices at the same spot
            // share one accumulated normal.
            Vector3Int Key(Vector3 p) => new Vector3Int(Mathf.RoundToInt(p.x * 2000), Mathf.RoundToInt(p.y * 2000), Mathf.RoundToInt(p.z * 2000));
            for (int i = 0; i < verts.Length; i++)
            {
                var k = Key(verts[i]);
                smooth.TryGetValue(k, out Vector3 acc);
                smooth[k] = acc + normals[i];
            }
            Vector3 center = Vector3.zero;
            for (int i = 0; i < verts.Length; i++) center += verts[i];
            // The max(1, …) guard stops an empty mesh from dividing by zero.
            center /= Mathf.Max(1, verts.Length);
            var ov = new List<Vector3>(); var oi = new List<int>();
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = verts[tris[i]], b = verts[tris[i + 1]], c = verts[tris[i + 2]];
                // Only triangles whose winding faces away from the mesh centre are kept.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), (a + b + c) / 3 - center) <= 0) continue;
                bool solid = true;
                var p3 = new Vector3[3];
                for (int j = 0; j < 3; j++)
                {
                    Vector3 v = verts[tris[i + j]], n = smooth[Key(v)];
                    // Where opposite normals cancel, the push direction is undefined, so the whole
                    // triangle is dropped.
                    if (n.magnitude < 0.35f) { solid = false; break; } // welded normals cancel out -> skip
                    p3[j] = v + n.normalized * OutlineWidth;
                }
                if (!solid) continue;
                // Vertices are unshared per triangle. The shift uses the welded normal, so
                // adjacent triangles still meet.
                int b0 = ov.Count; ov.AddRange(p3); oi.Add(b0); oi.Add(b0 + 1); oi.Add(b0 + 2);
            }
            // Returning null means no outline object is created for this bone.
            if (oi.Count == 0) return null;
            var om = new Mesh { name = m.name + "_outline" };
            om.SetVertices(ov); om.SetTriangles(oi, 0); om.RecalculateNormals(); om.RecalculateBounds();
            return om;
        }

        // Keystream key: SHA-256 of the seal phrase, computed once.
        static byte[] sealKey;
        static byte[] SealKey()
        {
            // The key is derived on first use and then reused by every Unseal.
            if (sealKey != null) return sealKey;
            string k = "SEAL_KEY_PLACEHOLDER";
            using (var sha = System.Security.Cryptography.SHA256.Create())
                sealKey = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(k));
            return sealKey;
        }
        // Returns the plaintext JSON, or null if `b` is not a sealed file.
        static string Unseal(byte[] b)
        {
            // Sealed layout: "PSC1" magic (4 bytes), then a 16-byte salt, then the XOR'd body, so
            // 20 header bytes come before the body.
            if (b == null || b.Length < 20 || b[0] != 'P' || b[1] != 'S' || b[2] != 'C' || b[3] != '1') return null;
            byte[] key = SealKey();
            var body = new byte[b.Length - 20];
            // Hash input is key || salt || little-endian 32-bit block counter. Each counter value
            // yields 32 keystream bytes. Example: a 70-byte body uses blocks 0, 1 and 2.
            var buf = new byte[key.Length + 16 + 4];
            System.Buffer.BlockCopy(key, 0, buf, 0, key.Length);
            System.Buffer.BlockCopy(b, 4, buf, key.Length, 16);
            using (var sha = System.Security.Cryptography.SHA256.Create())
                for (int off = 0, blk = 0; off < body.Length; blk++)
                {
                    int p = key.Length + 16;
                    buf[p] = (byte)blk; buf[p + 1] = (byte)(blk >> 8); buf[p + 2] = (byte)(blk >> 16); buf[p + 3] = (byte)(blk >> 24);
                    byte[] ks = sha.ComputeHash(buf);
                    for (int i = 0; i < 32 && off < body.Length; i++, off++) body[off] = (byte)(b[20 + off] ^ ks[i]);
                }
            return System.Text.Encoding.UTF8.GetString(body);
        }

        // ---------------- loading (one parse per id, then cached) ----------------

        static readonly Dictionary<string, Asset> cache = new Dictionary<string, Asset>();
        static Asset Load(string id)
        {
            if (cache.TryGetValue(id, out Asset have)) return have;
            // A null entry is stored before loading, so a missing or failing id is tried only
            // once; later calls return the cached null.
            cache[id] = null;
            var ta = Resources.Load<TextAsset>("Pets/cubee_" + id);
            if (!ta) { Debug.LogWarning("Cubee model missing: " + id); return null; }
            // Sealed files are detected by their header; anything else is parsed as plain JSON
            // text.
            FileData d = JsonUtility.FromJson<FileData>(Unseal(ta.bytes) ?? ta.text);
            var a = new Asset { data = d };
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            tex.LoadImage(System.Convert.FromBase64String(d.tex));
            tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "cubee_" + id; a.tex = tex;
            a.meshes = new Mesh[d.bones.Length]; a.outlines = new Mesh[d.bones.Length];
            for (int i = 0; i < d.bones.Length; i++)
            {
                BoneData bd = d.bones[i];
                // Bones with no triangles stay null in meshes and outlines and become pure
                // transform nodes.
                if (bd.tris == null || bd.tris.Length == 0) continue;
                // The vertex count comes from verts/3, and uvs must hold at least two floats per
                // vertex.
                var vs = new Vector3[bd.verts.Length / 3]; var uv = new Vector2[vs.Length];
                for (int v = 0; v < vs.Length; v++)
                {
                    vs[v] = new Vector3(bd.verts[v * 3], bd.verts[v * 3 + 1], bd.verts[v * 3 + 2]);
                    uv[v] = new Vector2(bd.uvs[v * 2], bd.uvs[v * 2 + 1]);
                }
                var m = new Mesh { name = "cubee_" + id + "_" + bd.name };
                m.vertices = vs; m.uv = uv; m.triangles = bd.tris;
                m.RecalculateNormals(); m.RecalculateBounds();
                a.meshes[i] = m;
                a.outlines[i] = OutlineOf(m);
            }
            if (d.anims != null) foreach (AnimData an in d.anims) a.anims[an.name] = an;
            cache[id] = a;
            return a;
        }

        // Bone rotations use the authoring tool's Euler convention, which differs
        // from Quaternion.Euler, so bones are rotated explicitly with this formula.
        static Quaternion BBRot(Vector3 e)
        {
            // Near-zero rotations short-circuit to identity, which also keeps LookRotation away
            // from degenerate input.
            if (e.sqrMagnitude < 1e-6f) return Quaternion.identity;
            float a = e.x * Mathf.Deg2Rad, b = e.y * Mathf.Deg2Rad, c = e.z * Mathf.Deg2Rad;
            float cx = Mathf.Cos(a), sx = Mathf.Sin(a), cy = Mathf.Cos(b), sy = Mathf.Sin(b), cz = Mathf.Cos(c), sz = Mathf.Sin(c);
            float m00 = cz * sy * sx - sz * cx, m10 = sz * sy * sx + cz * cx, m20 = cy * sx;
            float m01 = cz * sy * cx + sz * sx, m11 = sz * sy * cx - cz * sx, m21 = cy * cx;
            var fwd = new Vector3(-m01, -m11, m21); var up = new Vector3(m00, m10, -m20);
            return Quaternion.LookRotation(fwd, up);
        }

        // ---------------- construction ----------------

        // Builds a playing Cubee under `parent` and returns its model component,
        // or null when the asset is missing. `scale` multiplies the rig's
        // authored size; `hue`/`glow` are passed to the material.
        public static CubeeModel Build(Transform parent, string id, float scale, float hue = 0f, float glow = 0.12f)
        {
            Asset a = Load(id);
            if (a == null) return null;
            if (!shader) shader = Shader.Find("Jalsafen/Cubee");
            var root = new GameObject("Cubee_" + id).transform;
            root.SetParent(parent, false); root.localScale = Vector3.one * scale;
            var m = root.gameObject.AddComponent<CubeeModel>(); m.id = id; m.asset = a;
            // Falls back to Art.Lit when the Cubee shader is not found. Both texture names are set
            // so either shader property layout picks up the atlas.
            m.mat = new Material(shader ? shader : Art.Lit) { name = "cubee_" + id };
            m.mat.SetTexture("_BaseMap", a.tex); m.mat.SetTexture("_MainTex", a.tex);
            m.mat.SetFloat("_Hue", hue); m.mat.SetFloat("_Glow", glow); m.mat.SetFloat("_Cutoff", 0.5f);
            FileData d = a.data;
            int n = d.bones.Length;
            m.bones = new Transform[n]; m.restPos = new Vector3[n]; m.restRot = new Vector3[n];
            m.snapPos = new Vector3[n]; m.snapRot = new Quaternion[n]; m.snapScale = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                BoneData bd = d.bones[i];
                var bt = new GameObject(bd.name).transform;
                // Parents must come earlier in the bone list, since m.bones[bd.parent] has to
                // exist already.
                bt.SetParent(bd.parent >= 0 ? m.bones[bd.parent] : root, false);
                m.restPos[i] = new Vector3(bd.pos[0], bd.pos[1], bd.pos[2]);
                m.restRot[i] = new Vector3(bd.rot[0], bd.rot[1], bd.rot[2]);
                bt.localPosition = m.restPos[i]; bt.localRotation = BBRot(m.restRot[i]);
                m.bones[i] = bt;
                // Mesh children sit on the bone at zero offset and follow its animated transform.
                if (a.meshes[i]) Art.MeshObject("m", a.meshes[i], m.mat, bt, Vector3.zero, true).GetComponent<MeshRenderer>().receiveShadows = true;
                if (a.outlines[i]) Art.MeshObject("outline", a.outlines[i], Art.Outline, bt, Vector3.zero, false).GetComponent<MeshRenderer>().receiveShadows = false;
            }
            // Play runs before SetFrame, and onceThen is still null here, so this switches
            // directly.
            m.Play("idle");
            // frame starts at -1, so this call always pushes the first row's scale and offset.
            m.SetFrame(0);   // selects the first atlas row
            return m;
        }

        // Draw the idle frame as an icon, fitted inside `r`, with no scene object.
        public static void DrawIcon(string id, Rect r, Color tint)
        {
            Asset a = Load(id);
            if (a != null) DrawIconWith(a, a.tex, r, tint);
        }
        // White-body variant: every pixel's RGB goes white, alpha is kept, so
        // the tint alone colours the silhouette.
        public static void DrawIconFlat(string id, Rect r, Color tint)
        {
            Asset a = Load(id); if (a == null || !a.tex) return;
            if (!a.mask)
            {
                var px = a.tex.GetPixels32();
                for (int i = 0; i < px.Length; i++) { px[i].r = 255; px[i].g = 255; px[i].b = 255; }
                a.mask = new Texture2D(a.tex.width, a.tex.height, TextureFormat.RGBA32, false)
                {
                    name = a.tex.name + "_flat", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.DontSave
                };
                // Apply with makeNoLongerReadable=true frees the CPU copy, since the mask is never
                // read back.
                a.mask.SetPixels32(px); a.mask.Apply(false, true);
            }
            DrawIconWith(a, a.mask, r, tint);
        }
        // Same idle, but every pixel shifted around the colour wheel by
        // `hue` (one full turn = 1.0), rotating RGB about the (1,1,1) axis.
        // Alpha is left alone. Cached per hue, recomputed only when the hue
        // actually moves.
        public static void DrawIconHue(string id, Rect r, Color tint, float hue)
        {
            Asset a = Load(id); if (a == null || !a.tex) return;
            // A near-zero hue uses the source atlas directly, so no copy is built.
            if (hue <= 0.001f) { DrawIconWith(a, a.tex, r, tint); return; }
            // The texture is rebuilt only when the hue changes by more than 0.001; the same
            // texture object is reused across hues.
            if (!a.hued || Mathf.Abs(a.huedBy - hue) > 0.001f)
            {
                bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
                var px = a.tex.GetPixels32();
                // In linear rendering the sRGB pixel is converted to linear
                // first and back after the rotation.
                float ang = hue * 6.2831855f, cs = Mathf.Cos(ang), sn = Mathf.Sin(ang);
                for (int i = 0; i < px.Length; i++)
                {
                    float R = px[i].r / 255f, G = px[i].g / 255f, B = px[i].b / 255f;
                    if (linear)
                    {
                        R = Mathf.GammaToLinearSpace(R); G = Mathf.GammaToLinearSpace(G); B = Mathf.GammaToLinearSpace(B);
                    }
                    // Rodrigues rotation about the normalised grey axis (1/sqrt3 each), so greys
                    // are unchanged. Results are clamped to 0..1 because the rotation can leave
                    // the unit cube.
                    float kk = 0.57735f * (R + G + B) * (1f - cs);
                    float ksz = 0.57735f * (B - G), kcz = 0.57735f * (R - B), kgz = 0.57735f * (G - R);
                    float nr = Mathf.Clamp01(R * cs + ksz * sn + 0.57735f * kk);
                    float ng = Mathf.Clamp01(G * cs + kcz * sn + 0.57735f * kk);
                    float nb = Mathf.Clamp01(B * cs + kgz * sn + 0.57735f * kk);
                    if (linear)
                    {
                        nr = Mathf.LinearToGammaSpace(nr); ng = Mathf.LinearToGammaSpace(ng); nb = Mathf.LinearToGammaSpace(nb);
                    }
                    px[i].r = (byte)Mathf.RoundToInt(nr * 255f);
                    px[i].g = (byte)Mathf.RoundToInt(ng * 255f);
                    px[i].b = (byte)Mathf.RoundToInt(nb * 255f);
                }
                if (!a.hued)
                    a.hued = new Texture2D(a.tex.width, a.tex.height, TextureFormat.RGBA32, false)
                    {
                        name = a.tex.name + "_hue", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                        hideFlags = HideFlags.DontSave
                    };
                // The hued texture stays readable because it is rewritten on later hue changes.
                a.hued.SetPixels32(px); a.hued.Apply(false, false);
                a.huedBy = hue;
            }
            DrawIconWith(a, a.hued, r, tint);
        }
        // The shared blit: every idle layer is a little textured rectangle in
        // the icon box, mirrored in x, with a uniform fit.
        static void DrawIconWith(Asset a, Texture2D tex, Rect r, Color tint)
        {
            if (a == null || a.data.icon == null || a.data.icon.l == null || a.data.icon.box == null || a.data.icon.box.Length < 4) return;
            IconData ic = a.data.icon;
            float bw = ic.box[2] - ic.box[0], bh = ic.box[3] - ic.box[1];
            if (bw <= 0 || bh <= 0) return;
            // Uniform scale chosen so the whole box fits inside `r`; the leftover width is split
            // evenly to centre it horizontally.
            float s = Mathf.Min(r.width / bw, r.height / bh);
            float x0 = r.x + (r.width - bw * s) * 0.5f, z1 = r.yMax;
            int frames = Mathf.Max(1, a.data.frames);
            Color was = GUI.color; GUI.color = tint;
            // Only complete 8-float groups are drawn; a trailing partial group is ignored.
            for (int k = 0; k + 7 < ic.l.Length; k += 8)
            {
                float lx0 = ic.l[k], lz0 = ic.l[k + 1], lx1 = ic.l[k + 2], lz1 = ic.l[k + 3];
                // The x axis is measured from box[2], which mirrors the icon horizontally. The GUI
                // y axis points down, so layers are placed from the rect bottom (z1) upward. The
                // results are rounded to whole pixels to keep point-filtered art crisp.
                float px = Mathf.Round(x0 + (ic.box[2] - lx1) * s), py = Mathf.Round(z1 - (lz1 - ic.box[1]) * s);
                Rect rr = new Rect(px, py, Mathf.Round((lx1 - lx0) * s), Mathf.Round((lz1 - lz0) * s));
                // Row-sliced textures, GUI-flip compensated (same as SetFrame).
                float v0 = (frames - 1 + ic.l[k + 5]) / frames, v1 = (frames - 1 + ic.l[k + 7]) / frames;
                GUI.DrawTextureWithTexCoords(rr, tex, new Rect(ic.l[k + 4], v0, ic.l[k + 6] - ic.l[k + 4], v1 - v0), true);
            }
            GUI.color = was;
        }

        // ---------------- runtime ----------------

        public string id;
        Asset asset;
        Transform[] bones;
        Vector3[] restPos, restRot, snapPos, snapScale;
        Quaternion[] snapRot;
        float blendT;
        const float Blend = 0.18f;
        Material mat;

        string curName = "";
        AnimData cur;
        public float speed = 1f;        // clip playback rate
        float t;
        string onceThen;                // PlayOnce's fallback: when a one-shot clip ends it resumes this

        public bool Has(string anim) { return asset != null && asset.anims.ContainsKey(anim); }
        // Find a skeleton bone by name (any depth).
        public Transform Bone(string name)
        {
            // A linear search that returns the first match, so duplicate bone names resolve to the
            // earliest one.
            if (bones != null) foreach (Transform x in bones) if (x && x.name == name) return x;
            return null;
        }
        // Shader hue shift around the colour wheel (0..1).
        public float Hue { set { if (mat) mat.SetFloat("_Hue", value); } }
        // Glow strength 0..1.
        public float Glow { set { if (mat) mat.SetFloat("_Glow", value); } }
        // Material base colour (multiplies the atlas; identity at white).
        public Color Tint { set { if (mat) mat.SetColor("_BaseColor", value); } }
        public void Play(string name)
        {
            // While a one-shot is playing, a Play() request becomes the clip's
            // fallback, honoured when it ends.
            if (onceThen != null) { onceThen = name; return; }
            Switch(name);
        }
        // Play a clip ONCE, then resume `then`.
        public bool Busy { get { return onceThen != null; } }
        public void PlayOnce(string name, string then = null)
        {
            if (!Has(name)) return;
            // Clearing onceThen before Switch lets it run, and it also keeps a finishing one-shot
            // from being replaced by a stale fallback.
            onceThen = null;                // a previous one-shot dies with no fallback
            Switch(name, true);             // always restart: the clip must play fully
            onceThen = then ?? "idle";      // now the fallback becomes this clip's "then"
        }
        void Switch(string name, bool restart = false)
        {
            // Unknown clip names fall back to "idle"; the name check stops the recursion when idle
            // itself is missing.
            if (asset == null || !asset.anims.TryGetValue(name, out AnimData next)) { if (name != "idle") Switch("idle", restart); return; }
            if (next == cur && !restart) return;
            for (int i = 0; i < bones.Length; i++) { snapPos[i] = bones[i].localPosition; snapRot[i] = bones[i].localRotation; snapScale[i] = bones[i].localScale; }
            // Snapshot the current pose first so LateUpdate can cross-fade from it; with no
            // previous clip the new clip applies at full weight at once.
            blendT = cur != null ? Blend : 0f;    // first clip applies full-weight (pose reset)
            cur = next;
            curName = name;
            t = 0f;
        }

        static readonly List<Vector3> rotAdd = new List<Vector3>();
        int frame = -1;   // atlas row currently pushed to the material
        // Selects atlas row `f` on the material (rows stacked top to bottom).
        void SetFrame(int f)
        {
            int frames = Mathf.Max(1, asset.data.frames);
            // frame starts at -1, so the first call always pushes the offset.
            if (f == frame || !mat) return;
            frame = f;
            mat.SetTextureScale("_BaseMap", new Vector2(1f, 1f / frames));
            // Row 0 is the top of the atlas, while texture V runs upward. Example: with 2 frames,
            // f=0 gives offset 0.5 and f=1 gives offset 0.
            mat.SetTextureOffset("_BaseMap", new Vector2(0f, (float)(frames - 1 - f) / frames));
        }
        void LateUpdate()
        {
            if (asset == null || cur == null) return;
            float dt = Time.deltaTime; t += dt * speed;
            // One-shot clip finished: hand back to its fallback clip.
            if (cur.len > 0 && t >= cur.len)
            {
                // onceThen is copied and cleared before Switch, because Play would otherwise store
                // the request as a fallback instead of switching.
                if (onceThen != null) { string then = onceThen; onceThen = null; Switch(then, true); }
                else if (cur.loop == 1) t %= cur.len;
                else t = cur.len;
            }
            int n = bones.Length;
            // Rotations ADD onto skeleton rest rots.
            var pos = new Vector3[n]; var rot = new Vector3[n]; var scl = new Vector3[n];
            for (int i = 0; i < n; i++) { pos[i] = restPos[i]; rot[i] = restRot[i]; scl[i] = Vector3.one; }
            foreach (Track tr in cur.tracks)
            {
                if (tr.bone < 0 || tr.bone >= n) continue;
                Vector3 v = Eval(tr, t);
                // Rotation and position tracks add onto the rest pose. Scale replaces it, so a
                // later scale track on the same bone wins.
                if (tr.ch == 0) rot[tr.bone] += v; else if (tr.ch == 1) pos[tr.bone] += v; else scl[tr.bone] = v;
            }
            // Blend weight toward the new clip: with Blend 0.18 and blendT 0.09, far = 0.5. The
            // weight is taken before blendT is decremented, so the first frame after a switch
            // starts at 0 and the old snapshot pose shows fully.
            float far = blendT > 0 ? 1f - blendT / Blend : 1f;
            if (blendT > 0) blendT = Mathf.Max(0f, blendT - dt);
            for (int i = 0; i < n; i++)
            {
                Quaternion qr = BBRot(rot[i]);
                if (far < 1f)
                {
                    bones[i].localPosition = Vector3.Lerp(snapPos[i], pos[i], far);
                    bones[i].localRotation = Quaternion.Slerp(snapRot[i], qr, far);
                    bones[i].localScale = Vector3.Lerp(snapScale[i], scl[i], far);
                }
                else { bones[i].localPosition = pos[i]; bones[i].localRotation = qr; bones[i].localScale = scl[i]; }
            }
            // Push the current frame's atlas offset only when it moves (frameTime drives the cycle).
            int frames = Mathf.Max(1, asset.data.frames);
            // The atlas row follows global Time.time, not the clip time, so all Cubees flip frames
            // in step. frameTime is floored at 0.02 s to avoid division by zero.
            if (frames > 1) SetFrame(Mathf.FloorToInt(Time.time / Mathf.Max(0.02f, asset.data.frameTime)) % frames);
        }

        static float CR(float p0, float p1, float p2, float p3, float a)
        {
            float a2 = a * a, a3 = a2 * a;
            return 0.5f * (2f * p1 + (-p0 + p2) * a + (2f * p0 - 5f * p1 + 4f * p2 - p3) * a2 + (-p0 + 3f * p1 - 3f * p2 + p3) * a3);
        }
        // time -> local value; vi/vo are each key's incoming/outgoing values. ip per key:
        // 0 linear, 1 smooth (Catmull-Rom) when either end of a segment is smooth, 2 constant.
        static Vector3 Eval(Track tr, float time)
        {
            int n = tr.t.Length;
            if (n == 0) return Vector3.zero;
            if (time <= tr.t[0]) return V(tr.vi, 0);
            if (time >= tr.t[n - 1]) return V(tr.vo, n - 1);
            // Linear scan for the segment whose start key is at or before `time`; it stops at n-2
            // so `i + 1` is always a valid key. Example: t=[0,0.8,1.6], time 1.0 gives i=1.
            int i = 0; while (i < n - 2 && time >= tr.t[i + 1]) i++;
            float dur = tr.t[i + 1] - tr.t[i];
            // Coincident keys (dur near zero) jump straight to the segment end instead of dividing
            // by zero.
            float fr = dur > 1e-5f ? (time - tr.t[i]) / dur : 1f;
            // Step interpolation holds the outgoing value of the segment's start key for the whole
            // segment.
            if (tr.ip[i] == 2) return V(tr.vo, i);
            Vector3 a = V(tr.vo, i), b = V(tr.vi, i + 1);
            if (tr.ip[i] == 1 || tr.ip[i + 1] == 1)
            {
                // Catmull-Rom needs one key before and after the segment; at the track ends the
                // missing neighbour is the segment's own endpoint, so the curve flattens there
                // instead of reading past the arrays.
                Vector3 p0 = i > 0 ? V(tr.vo, i - 1) : a;
                Vector3 p3 = i + 2 < n ? V(tr.vi, i + 2) : b;
                return new Vector3(CR(p0.x, a.x, b.x, p3.x, fr), CR(p0.y, a.y, b.y, p3.y, fr), CR(p0.z, a.z, b.z, p3.z, fr));
            }
            // Unclamped lerp is enough because fr is already within 0..1 here.
            return Vector3.LerpUnclamped(a, b, fr);
        }
        static Vector3 V(float[] arr, int k) { return new Vector3(arr[k * 3], arr[k * 3 + 1], arr[k * 3 + 2]); }

        /// <summary>
        /// Each Cubee owns its material instance; the shared atlas and meshes stay cached.
        /// </summary>
        void OnDestroy() { if (mat) Object.Destroy(mat); }
    }
}
