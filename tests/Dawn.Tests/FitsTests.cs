using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Altevan.ImageObjects;
using Dawn;
using Xunit;

namespace Dawn.Tests
{
    /// <summary>
    /// FITS frames through Dawn's Frame: loaded by Frame(FrameList, fileName), written by Frame.Save.
    /// </summary>
    public class FitsTests
    {
        /// <summary>
        /// A camera's FITS file: header cards and END, then big-endian 16-bit rows from the first FITS row, each part padded to 2880 bytes.
        /// </summary>
        internal static void WriteFits(string path, int width, int height, Func<int, int, int> value, params string[] moreCards)
        {
            string[] cards = new[] { "SIMPLE  =                    T", "BITPIX  =                   16", "NAXIS   =                    2",
                "NAXIS1  = " + width.ToString().PadLeft(20), "NAXIS2  = " + height.ToString().PadLeft(20), "EXPTIME =                 30.0 / seconds" }.Concat(moreCards).Concat(new[] { "END" }).ToArray();
            List<byte> bytes = Encoding.ASCII.GetBytes(string.Concat(cards.Select(c => c.PadRight(80))).PadRight(2880)).ToList();
            for (int row = 0; row < height; row++)
                for (int x = 0; x < width; x++)
                    bytes.AddRange(new[] { (byte)(value(x, row) >> 8), (byte)value(x, row) });
            bytes.AddRange(new byte[(2880 - bytes.Count % 2880) % 2880]);
            System.IO.File.WriteAllBytes(path, bytes.ToArray());
        }

        static ushort[,,,,] Pixels(Frame frame)
        {
            ushort[,,,,] pixels = new ushort[1, 1, 1, frame.ySize, frame.xSize];
            using (Image image = frame.RetrieveRawImage())
                image.GetPixels(0, 0, 0, 0, 0, pixels);
            return pixels;
        }

        [Fact]
        public void FrameSavedToFitsLoadsBackWithItsSizeAndPixels()
        {
            Directory.CreateDirectory(GlobalProperties.imageDataFolder);
            string folder = Path.Combine(Path.GetTempPath(), "DawnFitsTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // 6 x 4 is too small for Dawn to compute a checksum, so this file loads as written.
                // The first FITS row is the bottom one: it lands in the image's last row.
                string cameraFile = Path.Combine(folder, "camera.fit");
                WriteFits(cameraFile, 6, 4, (x, row) => 1000 * row + x);
                FrameList frameList = new FrameList(null);
                Frame template = new Frame(frameList, cameraFile);
                Assert.Equal(new[] { 6, 4 }, new[] { template.xSize, template.ySize });
                Assert.Equal(30.0, template.exposureTime);
                ushort[,,,,] small = Pixels(template);
                Assert.Equal(3005, small[0, 0, 0, 0, 5]);
                Assert.Equal(2, small[0, 0, 0, 3, 2]);

                // A larger, non-square frame made in code, with values above 32767; Save embeds the
                // checksum in the low bits of the first 128 pixels, so the saved file loads back.
                ushort[,,,,] written = new ushort[1, 1, 1, 30, 40];
                for (int y = 0; y < 30; y++)
                    for (int x = 0; x < 40; x++)
                        written[0, 0, 0, y, x] = (ushort)(1500 * y + 37 * x + 7);
                Frame frame;
                using (Image image = new Image(40, 30, 1, 1, 1, PixelTypes.Pixel2Byte))
                {
                    image.SetPixels(0, 0, 0, 0, 0, written);
                    frame = new Frame(template, frameList, image, "gradient");
                }
                string savedFile = Path.Combine(folder, "gradient.fit");
                frame.Save(savedFile);
                Frame loaded = new Frame(frameList, savedFile);

                Assert.Equal(new[] { 40, 30 }, new[] { loaded.xSize, loaded.ySize });
                ushort[,,,,] read = Pixels(loaded);
                for (int i = 0; i < 40 * 30; i++)
                    Assert.InRange(read[0, 0, 0, i / 40, i % 40] - written[0, 0, 0, i / 40, i % 40], i < 128 ? -1 : 0, i < 128 ? 1 : 0);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
