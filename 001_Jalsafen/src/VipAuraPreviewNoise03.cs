using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The VIP aura's 128x128 tiling noise ("_AuraNoise"), as raw RGBA32 bytes with the top row
    /// first, for Texture2D.LoadRawTextureData. Each channel is an independent tileable fBm with
    /// its own seed and grain: red broad, green medium, blue fine, alpha broad and soft, so the
    /// flame shader can scroll them against each other without a visible repeat.
    /// </summary>
    internal static class VipAuraPreviewNoise03
    {
        const int Size = 128;
        static byte[] rgba;

        public static byte[] RgbaTopDown => rgba ?? (rgba = Build());

        static byte[] Build()
        {
            var data = new byte[Size * Size * 4];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    int i = (y * Size + x) * 4;
                    data[i] = Byte(Art.Fbm(x, y, 303, Size, 32, 4));
                    data[i + 1] = Byte(Art.Fbm(x, y, 617, Size, 16, 3));
                    data[i + 2] = Byte(Art.Fbm(x, y, 929, Size, 8, 2));
                    data[i + 3] = Byte(Art.Fbm(x, y, 1201, Size, 64, 3));
                }
            return data;
        }

        static byte Byte(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
    }
}
