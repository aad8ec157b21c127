using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Releases the body's rule blocks and the shoal renderers' blocks when this object is destroyed.
    /// </summary>
    public sealed class LodeCoreBlocks : MonoBehaviour
    {
        public LodeBody body;
        public MeshRenderer[] shoalRenderers;

        void OnDestroy()
        {
            // Both rule blocks and shoal blocks are released when the object is destroyed; a null
            // renderer array is skipped.
            LodeKit.ReleaseRuleBlocks(body);
            if (shoalRenderers != null) LodeKit.ReleaseShoalBlocks(shoalRenderers);
        }
    }
}
