/*
 * Applies a colour grade to the whole screen on iPhone builds by drawing the frame into an
 * offscreen texture, then copying it back through a shader. Install adds the single instance.
 * During a repaint, other code calls Begin, which redirects rendering to the texture. This
 * component's OnGUI, at the lowest depth, then restores the screen target and draws the texture
 * with power, saturation and vibrance values. If the shader is missing or unsupported, the grade
 * switches itself off and Active stays false.
 */
using UnityEngine;

namespace Jalsafen
{
    public class DisplayGrade : MonoBehaviour
    {
        private static DisplayGrade I;
        private RenderTexture frame;
        private Material mat;
        private bool failed;
        private bool drawing;

        public static void Install(GameObject host)
        {
            // Only iPhone builds get the component, and only once.
            if (Application.platform != RuntimePlatform.IPhonePlayer || I) return;
            I = host.AddComponent<DisplayGrade>();
        }

        public static bool Active { get { return I && !I.failed; } }

        public static void Look(out float pow, out float sat)
        {
            // The 1.3 defaults are replaced only by configured values strictly between 0.5 and 3
            // for power, or between 0.5 and 2 for saturation.
            pow = 1.3f; sat = 1.3f;
            var ios = Online.Config != null && Online.Config.look != null ? Online.Config.look.ios : null;
            if (ios != null && ios.pow > 0.5f && ios.pow < 3f) pow = ios.pow;
            if (ios != null && ios.sat > 0.5f && ios.sat < 2f) sat = ios.sat;
        }

        public static void Begin()
        {
            if (!Active || Event.current.type != EventType.Repaint) return;
            I.BeginFrame();
        }

        private void BeginFrame()
        {
            if (!mat)
            {
                var sh = Shader.Find("Hidden/Jalsafen/DisplayGrade");
                // This failure is permanent for the component: Active becomes false, so Begin
                // stops redirecting.
                if (!sh || !sh.isSupported) { failed = true; return; }
                mat = new Material(sh);
                mat.hideFlags = HideFlags.HideAndDontSave;
            }
            // The texture is recreated whenever the screen size changes, and the old one is
            // released first.
            if (frame == null || frame.width != Screen.width || frame.height != Screen.height)
            {
                if (frame != null)
                {
                    frame.Release();
                    Destroy(frame);
                }
                frame = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                frame.name = "DisplayGradeFrame";
                frame.Create();
            }
            RenderTexture.active = frame;
            GL.Clear(false, true, Color.black);
            drawing = true;
        }

        private void OnGUI()
        {
            // The lowest depth puts this GUI above other scripts' GUI, so the graded frame covers
            // everything drawn into the texture.
            GUI.depth = -10000;
            // drawing ensures the texture is drawn only after a matching Begin in the same
            // repaint.
            if (!drawing || Event.current.type != EventType.Repaint) return;
            drawing = false;
            RenderTexture.active = null;
            float pw, ps; Look(out pw, out ps);
            mat.SetFloat("_Pow", pw);
            mat.SetFloat("_Sat", ps);
            mat.SetFloat("_Vib", QaLook.OldGrade ? 0f : LiveConfig.F("look.iosVib", 0f, 0f, 1f));
            var saved = GUI.matrix;
            // The identity matrix makes the quad cover exactly the screen regardless of any GUI
            // scaling set elsewhere.
            GUI.matrix = Matrix4x4.identity;
            Graphics.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), frame, mat);
            GUI.matrix = saved;
        }

        private void OnDestroy()
        {
            if (frame != null)
            {
                frame.Release();
                Destroy(frame);
            }
            if (mat) Destroy(mat);
            // Clears the singleton only if it points at this instance.
            if (I == this) I = null;
        }
    }
}
