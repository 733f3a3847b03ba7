using System;
using BelteVik.Imager;
using Xunit;

namespace BelteVik.Tests
{
    /// <summary>
    /// The focus score of the native library BrinoDexAlogrithm, through ExternAlogrithmHelper as
    /// DataMgr and AFImageMgr call it.
    /// </summary>
    public class FocusScoreTests
    {
        private const int W = 64, H = 48;

        public FocusScoreTests()
        {
            Setup.Configs();
        }

        /// <summary>A 12-bit random texture.</summary>
        private static ushort[] Sharp()
        {
            var rnd = new Random(7);
            var img = new ushort[W * H];
            for (int i = 0; i < img.Length; i++)
                img[i] = (ushort)rnd.Next(4096);
            return img;
        }

        /// <summary>The 3 x 3 mean of each inner pixel; the border is kept.</summary>
        private static ushort[] Blurred(ushort[] img)
        {
            var res = (ushort[])img.Clone();
            for (int y = 1; y < H - 1; y++)
                for (int x = 1; x < W - 1; x++)
                {
                    int sum = 0;
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                            sum += img[(y + dy) * W + x + dx];
                    res[y * W + x] = (ushort)(sum / 9);
                }
            return res;
        }

        [Fact]
        public void SharpImageScoresAboveItsBlurredCopy()
        {
            var alg = ExternAlogrithmHelper.Get;
            var sharp = Sharp();

            Assert.Equal(1, alg.ImageTest());
            Assert.True(alg.CalCulateImageQuility2(W, H, sharp) > alg.CalCulateImageQuility2(W, H, Blurred(sharp)));
            Assert.Equal(0f, alg.CalCulateImageQuility2(W, H, new ushort[W * H]));
        }

        [Fact]
        public void WindowScoresOnlyItsWindow()
        {
            var alg = ExternAlogrithmHelper.Get;
            // Texture in the window (x 8..39, y 4..23), flat elsewhere.
            var img = new ushort[W * H];
            var crop = new ushort[32 * 20];
            var sharp = Sharp();
            for (int y = 0; y < 20; y++)
                for (int x = 0; x < 32; x++)
                    img[(y + 4) * W + x + 8] = crop[y * 32 + x] = sharp[y * W + x];

            Assert.Equal(alg.CalCulateImageQuility2(32, 20, crop), alg.CalculateImageQuality(W, H, img, 8, 4, 32, 20));
            Assert.Equal(0f, alg.CalculateImageQuality(W, H, img, 40, 24, 24, 24));
            // A window past the image's edge is clipped to the image.
            Assert.Equal(alg.CalculateImageQuality(W, H, sharp, 40, 24, 24, 24), alg.CalculateImageQuality(W, H, sharp, 40, 24, 100, 100));
        }
    }
}
