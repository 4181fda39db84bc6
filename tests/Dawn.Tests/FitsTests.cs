/*
 * Checks FITS reading and writing in Frame: pixel values under BSCALE and BZERO, rows stored
 * bottom-up, exposure time and Bayer offset from header cards, samples written back unchanged, and
 * the check that accepts Dawn-saved frames after a turn or flip but refuses altered data. Files
 * come from WriteFits, which builds the bytes directly, or from Frame.Save on a Picture. Each test
 * instance works in its own temp folder, created in the constructor along with the image data
 * folder and deleted in Dispose. answerer.Messages holds the messages raised while loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Dawn;
using Xunit;
using static Dawn.Tests.Kit;

namespace Dawn.Tests
{
    /// <summary>
    /// FITS frames through Dawn's Frame: loaded by Frame(FrameList, fileName), written by Frame.Save.
    /// </summary>
    public class FitsTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps each instance's folder apart.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "DawnFitsTests" + Guid.NewGuid().ToString("N"));
        readonly Answerer answerer = new Answerer();

        public FitsTests()
        {
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(GlobalProperties.imageDataFolder);
        }

        public void Dispose()
        {
            answerer.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// A camera's FITS file: header cards and END, then big-endian 16-bit rows from the first FITS row, each part padded to 2880 bytes.
        /// </summary>
        internal static void WriteFits(string path, int width, int height, Func<int, int, int> value, params string[] moreCards)
        {
            // Fixed-format cards with values right-aligned to column 30. Seven cards come before
            // any extra ones and the header is padded to one 2880-byte block of 36 cards, so at
            // most 29 extra cards fit.
            string[] cards = new[] { "SIMPLE  =                    T", "BITPIX  =                   16", "NAXIS   =                    2",
                "NAXIS1  = " + width.ToString().PadLeft(20), "NAXIS2  = " + height.ToString().PadLeft(20), "EXPTIME =                 30.0 / seconds" }.Concat(moreCards).Concat(new[] { "END" }).ToArray();
            List<byte> bytes = Encoding.ASCII.GetBytes(string.Concat(cards.Select(c => c.PadRight(80))).PadRight(2880)).ToList();
            for (int row = 0; row < height; row++)
                for (int x = 0; x < width; x++)
                    bytes.AddRange(new[] { (byte)(value(x, row) >> 8), (byte)value(x, row) });
            // Pads data to a whole block: 6 by 4 samples take 48 bytes, so 2880 − 48 = 2832 zero
            // bytes follow; the outer modulo adds none when already aligned.
            bytes.AddRange(new byte[(2880 - bytes.Count % 2880) % 2880]);
            System.IO.File.WriteAllBytes(path, bytes.ToArray());
        }

        [Fact]
        public void FrameSavedToFitsLoadsBackWithItsSizeAndPixels()
        {
            // A non-square frame made in code, with values above 32767; Save embeds the checksum in the low bits of the
            // first 128 pixels, so the saved file loads back.
            string savedFile = Path.Combine(folder, "gradient.fit");
            new Frame(Template(), new FrameList(null), Picture(40, 30, (x, y) => 1500 * y + 37 * x + 7), "gradient").Save(savedFile);
            Frame loaded = new Frame(new FrameList(null), savedFile);

            Assert.Equal(new[] { 40, 30 }, new[] { loaded.xSize, loaded.ySize });
            // Indexed with row then column last: i / 40 is the row, i % 40 the column. The first
            // 128 samples, up to row 3 column 7, may differ by 1; the rest, up to 1500·29 + 37·39
            // + 7 = 44950, match exactly.
            ushort[,,,,] read = Pixels(loaded);
            for (int i = 0; i < 40 * 30; i++)
                Assert.InRange(read[0, 0, 0, i / 40, i % 40] - (1500 * (i / 40) + 37 * (i % 40) + 7), i < 128 ? -1 : 0, i < 128 ? 1 : 0);
        }

        [Fact]
        public void FitsHeaderScalesAndBayerOffsetAreAppliedToRowsReadBottomUp()
        {
            string file = Path.Combine(folder, "scaled.fit");
            // Offset −32768 with BZERO 32768 keeps stored values in signed range while loaded ones
            // stay 100·row + x.
            foreach (var (cards, offset, scale, zero) in new[] {
                (new string[0], 0, 1, 0),
                (new[] { "BSCALE  =                  2.0" }, 0, 2, 0),
                (new[] { "BZERO   =              32768.0" }, -32768, 1, 32768),
                (new[] { "BSCALE  =                  2.0", "BZERO   =                100.0" }, 0, 2, 100) })
            {
                // Stored 100 x file row + x + offset gives BZERO + BSCALE x stored; file row 3 is image row 0.
                WriteFits(file, 6, 4, (x, row) => 100 * row + x + offset, cards.Concat(new[] { "BAYOFFX =                    1", "BAYOFFY =                    0" }).ToArray());
                Frame frame = new Frame(new FrameList(null), file);
                ushort[,,,,] pixels = Pixels(frame);
                // Image row 0 column 5 comes from file row 3, stored 305 + offset; image row 3
                // column 2 from file row 0, stored 2 + offset. With BSCALE 2 and BZERO 100 the
                // first is 100 + 2·305 = 710.
                Assert.Equal(zero + scale * (305 + offset), pixels[0, 0, 0, 0, 5]);
                Assert.Equal(zero + scale * (2 + offset), pixels[0, 0, 0, 3, 2]);
                Assert.Equal(30.0, frame.exposureTime);
                // BAYOFFX 1 and BAYOFFY 0 give the offset (1, 0); the 30 seconds come from
                // WriteFits's own EXPTIME card.
                Assert.Equal(new System.Drawing.Point(1, 0), frame.bayerOffset);
            }
        }

        [Fact]
        public void UnsignedFitsWithBzeroLoadsAndSavesBackTheSameSamples()
        {
            // Signed samples with BZERO 32768 (standard unsigned 16-bit), and with BSCALE 0.5 and BZERO 16384; 5 x 2 frames carry no checksum.
            string file = Path.Combine(folder, "unsigned.fit"), saved = Path.Combine(folder, "saved.fit");
            foreach (var (cards, zero, scale) in new[] { (new[] { "BZERO   =              32768.0" }, 32768, 1.0),
                (new[] { "BSCALE  =                  0.5", "BZERO   =              16384.0" }, 16384, 0.5) })
            {
                // 14562·k is even, so every stored value is even and BSCALE 0.5 gives whole
                // numbers; −32768..32767 maps to 0..65535 under BZERO 32768 and to 0..32767 under
                // the other pair.
                Func<int, int, int> stored = (x, row) => 14562 * (x + 5 * row) % 65536 - 32768;
                WriteFits(file, 5, 2, stored, cards);
                Frame frame = new Frame(new FrameList(null), file);
                ushort[,,,,] pixels = Pixels(frame);
                for (int i = 0; i < 10; i++)
                    Assert.Equal(zero + scale * stored(i % 5, i / 5), pixels[0, 0, 0, 1 - i / 5, i % 5]);
                frame.Save(saved);
                // Skips the header, taken as one block, and reads the 10 samples as big-endian
                // signed values, which must equal what WriteFits stored.
                byte[] data = System.IO.File.ReadAllBytes(saved).Skip(2880).Take(20).ToArray();
                Assert.Equal(Enumerable.Range(0, 10).Select(i => (short)stored(i % 5, i / 5)), Enumerable.Range(0, 10).Select(i => (short)(data[2 * i] << 8 | data[2 * i + 1])));
                Assert.Equal(pixels, Pixels(new Frame(new FrameList(null), saved)));
            }
        }

        /// <summary>
        /// Hands the 30 by 40 data area after a one-block header to the callback with its row
        /// length of 60 bytes, then writes the result back in place.
        /// </summary>
        static void Rewrite(string file, Func<byte[], int, byte[]> data)
        {
            byte[] bytes = System.IO.File.ReadAllBytes(file);
            byte[] changed = data(bytes.Skip(2880).Take(30 * 40 * 2).ToArray(), 30 * 2);
            Array.Copy(changed, 0, bytes, 2880, changed.Length);
            System.IO.File.WriteAllBytes(file, bytes);
        }

        [Fact]
        public void ChecksumPassesFlatSavedTurnedAndFlippedFramesAndRefusesAChangedOne()
        {
            // A flat frame, square or not, carries no checksum and loads.
            string flat = Path.Combine(folder, "flat.fit");
            WriteFits(flat, 60, 20, (x, row) => 500);
            Assert.Equal(60, new Frame(new FrameList(null), flat).xSize);

            // A 30 x 40 frame saved by Dawn loads after another program turned it by 180 degrees or flipped it top to bottom.
            string saved = Path.Combine(folder, "saved.fit");
            new Frame(Template(), new FrameList(null), Picture(30, 40, (x, y) => 300 * y + 7 * x + (x * y) % 5), "saved").Save(saved);
            string turned = Path.Combine(folder, "turned.fit"), flipped = Path.Combine(folder, "flipped.fit"), changed = Path.Combine(folder, "changed.fit");
            foreach (string copy in new[] { turned, flipped, changed })
                System.IO.File.Copy(saved, copy);
            // Reversing the sample order while keeping each sample's two bytes together turns the
            // frame by 180 degrees; reversing the 60-byte rows flips it top to bottom.
            Rewrite(turned, (d, stride) => Enumerable.Range(0, d.Length / 2).Reverse().SelectMany(i => new[] { d[2 * i], d[2 * i + 1] }).ToArray());
            Rewrite(flipped, (d, stride) => Enumerable.Range(0, d.Length / stride).Reverse().SelectMany(r => d.Skip(r * stride).Take(stride)).ToArray());
            // Byte 20·60 + 30 is the high byte of sample 15 on row 20, well past the first 128
            // samples; flipping bit 0x10 there changes the sample by 4096.
            Rewrite(changed, (d, stride) => { d[20 * stride + 30] ^= 0x10; return d; });
            foreach (string file in new[] { turned, flipped })
                Assert.Equal(40, new Frame(new FrameList(null), file).ySize);
            // The flat, turned and flipped files all loaded without a message.
            Assert.Empty(answerer.Messages);

            Assert.Throws<FileLoadException>(() => new Frame(new FrameList(null), changed));
            // The refused file throws and adds exactly this one message.
            Assert.Equal(new[] { "Error loading FITS file - image not recognized as an Ixsalin image" }, answerer.Messages);
        }
    }
}
