/*
 * Holds one image frame for a processing pipeline, with its pixel data kept in per-frame temporary
 * files rather than in memory. Each frame owns three data files: raw, ranged and scaled. The
 * ranged and scaled versions are made on demand from the raw data, and two flags record whether
 * each file is current. FITS files are read into the raw file only after an embedded 16-byte
 * checksum, built from a CRC of the central third of the image, has been checked. Save writes that
 * checksum into the low bits of the first 128 pixels. Marker, exclusion and reference-frame
 * changes re-run the parent node's output node through OnDataChanged.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections;
using nom.tam.fits;
using nom.tam.util;
using Altevan.ImageObjects;
using System.Globalization;
using System.Windows.Forms;
using System.Diagnostics;

namespace Dawn
{
    public class Frame
    {
        public String name;
        public double exposureTime;

        /// <summary>
        /// Sizes are in pixels, and bSize is the band count. Every file read and write uses xSize *
        /// ySize * bSize * 2 bytes, so these sizes must match the data stored in the three files.
        /// </summary>
        public int xSize { get; private set; }
        public int ySize { get; private set; }
        public int bSize { get; private set; }
        public bool excluded { get; private set; }
        private double bScale, bZero;
        /// <summary>
        /// Stays (-1,-1) unless a loaded FITS header has both BAYOFFX and BAYOFFY; the copying
        /// constructors never set it.
        /// </summary>
        public System.Drawing.Point bayerOffset = unknownBayerOffset;
        public static readonly System.Drawing.Point unknownBayerOffset = new System.Drawing.Point(-1, -1);

        public ScaleInfo scaleInfo = new ScaleInfo();
        public PixelStats pixelStats = new PixelStats();

        /// <summary>
        /// Cache flags for the ranged and scaled files; when false, the Get methods rebuild that
        /// version from the level below.
        /// </summary>
        private bool hasRangedData, hasScaledData;

        public FrameList	    frameList;
        
        /// <summary>
        /// Field initializers run before any constructor body, so each new Frame creates three
        /// fresh empty files, even if the constructor later throws.
        /// </summary>
        private FileInfo		rawDataFileInfo = GetRawDataFileInfo();
        private FileInfo		rangedDataFileInfo = GetRangedDataFileInfo();
        private FileInfo		scaledDataFileInfo = GetScaledDataFileInfo();
        
        private ImageDisplayTab imageDisplayTab;

        public Annotations      imageAnnotations = new Annotations();

        public enum Band { RED, GREEN, BLUE }

        /// <summary>
        /// Builds a frame from a processed image, taking exposure time, BSCALE and BZERO from the
        /// template so Save writes the same linear transform; the image's pixels go straight to the
        /// raw file.
        /// </summary>
        public Frame(Frame templateFrame, FrameList parentFrameList, Image image, PixelStats pixelStats, String name)
        {
            excluded = false;
            hasRangedData = false;
            hasScaledData = false;

            this.frameList = parentFrameList;
            this.name = name;
            xSize = image.SizeX;
            ySize = image.SizeY;
            bSize = image.SizeB;
            exposureTime = templateFrame.exposureTime;
            bScale = templateFrame.bScale;
            bZero = templateFrame.bZero;
            this.pixelStats = pixelStats;

            // Size fields must already be set here, because StoreData works out its byte count
            // from them.
            StoreImage(image, rawDataFileInfo);
        }

        public Frame(Frame templateFrame, FrameList parentFrameList, Image image, String name)
        {
            excluded = false;
            hasRangedData = false;
            hasScaledData = false;

            this.frameList = parentFrameList;
            this.name = name;
            xSize = image.SizeX;
            ySize = image.SizeY;
            bSize = image.SizeB;
            exposureTime = templateFrame.exposureTime;
            bScale = templateFrame.bScale;
            bZero = templateFrame.bZero;

            StoreImage(image, rawDataFileInfo);
        }

        public void StoreScaledImage(Image image)
        {
            StoreImage(image, scaledDataFileInfo);
            hasScaledData = true;
        }

        public void StoreRangedImage(Image image)
        {
            StoreImage(image, rangedDataFileInfo);
            hasRangedData = true;
            hasScaledData = false;
        }

        public void StoreRawImage(Image image)
        {
            StoreImage(image, rawDataFileInfo);
            hasRangedData = false;
            hasScaledData = false;
        }

        public void StoreImage(Image image, FileInfo fileInfo)
        {
            // create array
            ushort[, , , ,] dataArray = new ushort[image.SizeB, 1, 1, image.SizeY, image.SizeX];

            // obtain pixel data from image
            image.SetROINone();
            // The ROI is cleared first so the read covers the whole image, which fills dataArray
            // in [band, 1, 1, y, x] order.
            image.GetPixels(0, 0, 0, 0, 0, dataArray);

            StoreData(dataArray, fileInfo);
        }

        /// <summary>
        /// Dumps the array's memory as bytes, x fastest, then y, then band. With 16-bit samples, a
        /// 100x50 single-band image gives 100*50*1*2 = 10000 bytes. The array must hold at least
        /// xSize*ySize*bSize elements.
        /// </summary>
        public unsafe void StoreData(ushort[, , , ,] dataArray, FileInfo fileInfo)
        {
            // Write image to file as byte array.
            int nBytes = xSize * ySize * bSize * 2;
            byte[] byteArray = new byte[nBytes];

            // Copy data from dataArray to byteArray
            fixed (ushort* src = &dataArray[0, 0, 0, 0, 0])
            {
                // Pinning the first element gives the start of the contiguous element block, which
                // Marshal.Copy reads as raw bytes.
                Marshal.Copy((IntPtr)src, byteArray, 0, nBytes);
            }

            using (FileStream fs = fileInfo.OpenWrite())
            {
                fs.Write(byteArray, 0, nBytes);
                fs.Close();
            }
        }

        public Image RetrieveRawImage()
        {
            return RetrieveImage(rawDataFileInfo);
        }

        public Image RetrieveImage(FileInfo fileInfo)
        {
            // A fresh 16-bit image is sized from the frame's fields, so the file must have been
            // written with the same sizes.
            Image image = new Image(xSize, ySize, 1, 1, bSize, PixelTypes.Pixel2Byte);
            ushort[, , , ,] dataArray = RetrieveData(fileInfo);
            image.SetPixels(0, 0, 0, 0, 0, dataArray);
            return image;
        }

        /// <summary>
        /// Reverses StoreData: it reads the byte dump back and copies it into a new
        /// [bSize,1,1,ySize,xSize] array with the same memory layout.
        /// </summary>
        public unsafe ushort[, , , ,] RetrieveData(FileInfo fileInfo)
        {
            // Read image from file as byte array
            int nBytes = xSize * ySize * bSize * 2;
            byte[] byteArray = new byte[nBytes];
            ushort[, , , ,] dataArray = new ushort[bSize, 1, 1, ySize, xSize];

            using (FileStream fs = fileInfo.OpenRead())
            {
                fs.Read(byteArray, 0, nBytes);
                fs.Close();
            }

            // Copy data from byteArray to dataArray
            fixed (ushort* dest = &dataArray[0, 0, 0, 0, 0])
            {
                Marshal.Copy(byteArray, 0, (IntPtr)dest, nBytes);
            }

            return dataArray;
        }

        /// <summary>
        /// CRC-16 over a rectangle of bytes: hgt rows of wid bytes each, starting at offset, with
        /// rows pitch bytes apart. The register starts at 0xFFFF and each byte is processed
        /// most-significant bit first using the table built below.
        /// </summary>
        private unsafe ushort crcRect(byte* message, int offset, int wid, int hgt, int pitch)
        {
            ushort[] crcTable = new ushort[256];
            crcTable[0] = 1; // marks the table as not yet computed
            ushort remainder;
            byte data;
            int byte_idx;

            if (crcTable[0] != 0)
            {
                // Fatten the lookup table out to 256 entries.
                for (int i = 0; i < 256; i++)
                {
                    // Each table entry is the remainder of one byte value shifted into the top of
                    // the register and run through eight shift/XOR steps with 0x1021.
                    remainder = (ushort)(i << 8);

                    for (byte bit = 8; bit > 0; bit--)
                    {
                        if ((remainder & 0x8000) > 0)
                        {
                            remainder = (ushort)((remainder << 1) ^ 0x1021);
                        }
                        else
                        {
                            remainder <<= 1;
                        }
                    }

                    crcTable[i] = remainder;
                }
            }

            // The table is rebuilt on every call because it is a local array.
            remainder = 0xFFFF;

            for (int y = 0; y < hgt; y++)
            {
                byte_idx = offset + (y * pitch);

                for (int n = 0; n < wid; n++)
                {
                    // The top byte of the register is XORed with the next byte to pick the table
                    // entry, and the register then shifts left by 8.
                    data = (byte)(message[byte_idx++] ^ (remainder >> 8));
                    remainder = (ushort)(crcTable[data] ^ (remainder << 8));
                }
            }

            return remainder;
        }

        /// <summary>
        /// Returns 16 ASCII bytes derived from band 0, or null when the image is too small or the
        /// sampled pixels are all one value. The same routine serves Save, which embeds the result,
        /// and loading, which compares against it.
        /// </summary>
        private unsafe byte[] GetComputedChecksum(ushort[, , , ,] buf)
        {
            if (buf == null)
            {
                return null;
            }

            // Dimension 4 is x (width) and dimension 3 is y (height). The CRC region is the middle
            // third in each direction. For 300x200: wid=100, wStart=100, hgt=66, hStart=66,
            // stride=600 bytes.
            int width = buf.GetLength(4);
            int height = buf.GetLength(3);
            int wid = width / 3;
            int wStart = wid;
            int hgt = height / 3;
            int hStart = hgt;
            int stride = width * 2;

            // wStart + hStart*width is the row-major index of the region's first pixel. Requiring
            // it to be at least 128 keeps the region clear of the first 128 pixels, whose low bits
            // InsertChecksum overwrites, so inserting the checksum does not change the CRC.
            if (wStart + hStart * width < 128)
            {
                return null;
            }

            ushort val = buf[0, 0, 0, 0, 0];
            bool uniform = true;
            int i, j, k;

            // Scans at most the first 128 pixels, row by row, stopping at the first one that
            // differs from pixel (0,0).
            for (i = 0, j = 0; j < height && (i < 128 && uniform != false); j++)
            {
                for (k = 0; k < width && (i < 128 && uniform != false); k++, i++)
                {
                    if (buf[0, 0, 0, j, k] != val)
                    {
                        uniform = false;
                    }
                }
            }

            // If the first 128 pixels are uniform, the central region is also checked. Only when
            // both are uniform is null returned, so a blank frame gets no checksum.
            if (uniform)
            {
                int l, m;

                for (l = 0; l < hgt; l++)
                {
                    for (m = 0; m < wid; m++)
                    {
                        if (buf[0, 0, 0, hStart + l, wStart + m] != val)
                        {
                            break;
                        }
                    }

                    if (m != wid)
                    {
                        break;
                    }
                }

                if (l == hgt)
                {
                    return null;
                }
            }

            int result;

            fixed (ushort* ptr = &buf[0, 0, 0, 0, 0])
            {
                // Byte offset and width come from pixel counts times 2. For the 300x200 example:
                // offset = 100*2 + 66*600 = 39800 bytes, 200 bytes per row, 66 rows.
                result = crcRect((byte*)ptr, wStart * 2 + hStart * stride, wid * 2, hgt, stride);
            }

            // A 32-bit linear congruential step seeded with the CRC. Integer overflow wraps
            // because the code is unchecked, and each value keeps bits 9 to 24 of the seed.
            int[] random = new int[4];
            int mult = 0x19660D;
            int offset = 0x3C6EF35F;
            int seed = result;

            // Each of the four words is taken after three generator steps.
            for (int n = 0; n < 4; n++)
            {
                seed = seed * mult + offset;
                seed = seed * mult + offset;
                seed = seed * mult + offset;

                random[n] = (seed >> 9) & 0xFFFF;
            }

            // Each set bit of the 16-bit CRC adds two more steps per word and XORs the new bits
            // in, so the four words depend on which bits are set.
            for (int o = 0; o < 16; o++)
            {
                if ((result & (1 << o)) != 0)
                {
                    for (int p = 0; p < 4; p++)
                    {
                        seed = seed * mult + offset;
                        seed = seed * mult + offset;
                        random[p] ^= (seed >> 9) & 0xFFFF;
                    }
                }
            }

            // A 64-entry character table. An index is a 2-bit group number times 16 plus a 4-bit
            // value, so it always falls in 0 to 63.
            byte[] valList = System.Text.Encoding.ASCII.GetBytes("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789AB");
            byte[] returnResult = new byte[16];
            int col = result;

            for (i = 0; i < 16; i++)
            {
                // Output character i uses nibble (i & 3) of word i >> 2. For example, i = 5 uses
                // bits 4 to 7 of random[1].
                int rincidx = random[i >> 2];
                rincidx = (rincidx >> (i & 3) * 4) & 15;
                // The low two bits of col choose the 16-character group; col shifts right once per
                // character, so successive CRC bits change the group.
                returnResult[i] = valList[((col & 3) << 4) + rincidx];
                col = col >> 1;
            }

            return returnResult;
        }

        /// <summary>
        /// Rebuilds the 16 checksum bytes from the low bits of the first 128 elements in
        /// enumeration order. Bit j of byte i comes from element 8*i + j. Returns null if the array
        /// has fewer than 128 elements.
        /// </summary>
        private byte[] GetEmbeddedChecksum(ushort[, , , ,] buf)
        {
            byte[] checksum = new byte[16];

            IEnumerator bufEnumerator = buf.GetEnumerator();

            for (int i = 0; i < 16; i++)
            {
                byte bitVal = 0;

                for (int j = 0; j < 8; j++)
                {
                    if (!bufEnumerator.MoveNext())
                    {
                        return null;
                    }

                    ushort pix = (ushort)bufEnumerator.Current;

                    if ((pix & 1) != 0)
                    {
                        bitVal |= (byte)(1 << j);
                    }
                }

                checksum[i] = bitVal;
            }

            return checksum;
        }

        /// <summary>
        /// Writes each checksum bit into the low bit of successive band-0 pixels in row-major
        /// order. Returns false without changes if either argument is null or the array has fewer
        /// elements than bits.
        /// </summary>
        private bool InsertChecksum(ushort[, , , ,] buf, byte[] checksum)
        {
            if (buf == null || checksum == null)
            {
                return false;
            }

            // 16 bytes need 128 bits, so 128 pixels.
            int remaining = checksum.Length * 8;
            int nbits = buf.Length;

            if (remaining > nbits)
            {
                return false;
            }

            int bits = 0;
            int width = buf.GetLength(4);
            int height = buf.GetLength(3);

            // bits advances only in the inner loop, so it runs across row ends until all bits are
            // written.
            for (int y = 0; y < height && bits < remaining; y++)
            {
                for (int x = 0; x < width && bits < remaining; bits++, x++)
                {
                    byte checksumByte = checksum[bits / 8];
                    ushort pix = buf[0, 0, 0, y, x];
                    // 65534 clears bit 0, so the pixel's low bit then equals the checksum bit;
                    // only the least significant bit of each sample changes.
                    pix &= 65534;
                    int shift = bits % 8;

                    if ((checksumByte & (1 << shift)) != 0)
                    {
                        pix |= 1;
                    }

                    buf[0, 0, 0, y, x] = pix;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares length and then every byte. Both arguments must be non-null.
        /// </summary>
        private bool ByteArraysMatch(byte[] byteArray1, byte[] byteArray2)
        {
            if (byteArray1.Length != byteArray2.Length)
            {
                return false;
            }

            for (int i = 0; i < byteArray1.Length; i++)
            {
                if (byteArray1[i] != byteArray2[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns a new array where element [x, y] comes from [xSize-x-1, ySize-y-1], which
        /// reverses both dimensions.
        /// </summary>
        private ushort[,] FullRotate180(ushort[,] originalArray)
        {
            int xSize = originalArray.GetLength(0);
            int ySize = originalArray.GetLength(1);
            ushort[,] rotatedArray = new ushort[xSize, ySize];

            for (int y = 0; y < ySize; y++)
            {
                for (int x = 0; x < xSize; x++)
                {
                    rotatedArray[x, y] = originalArray[xSize - x - 1, ySize - y - 1];
                }
            }

            return rotatedArray;
        }

        /// <summary>
        /// Builds a 180-degree-turned copy holding only the parts the checksum code reads: the
        /// central third block and the first 128 pixels in row-major order. Every other element
        /// stays zero. Although named X, dimension 3 is rows and dimension 4 is columns, so the
        /// array keeps the original shape.
        /// </summary>
        private ushort[, , , ,] Rotate180(ushort[, , , ,] originalArray)
        {
            int fullXSize = originalArray.GetLength(3);
            int fullYSize = originalArray.GetLength(4);
            int targetX = fullXSize / 3;
            int xStart = targetX;
            int targetY = fullYSize / 3;
            int yStart = targetY;
            int checksumPixelCount = 128;
            ushort[, , , ,] rotatedArray = new ushort[1, 1, 1, fullXSize, fullYSize];

            // map cross of pixels through Rotate180
            for (int y = yStart; y < yStart + targetY; y++)
            {
                for (int x = xStart; x < xStart + targetX; x++)
                {
                    // The central block maps onto itself under a half turn, because its rows and
                    // columns sit symmetrically within the thirds.
                    rotatedArray[0, 0, 0, x, y] = originalArray[0, 0, 0, fullXSize - x - 1, fullYSize - y - 1];
                }
            }

            // map pixels to extra space through Rotate180
            for (int x = 0, y = 0; y < fullXSize && x < checksumPixelCount; y++)
            {
                for (int z = 0; z < fullYSize && x < checksumPixelCount; x++, z++)
                {
                    // The first 128 positions receive the original's last 128 pixels, reversed.
                    // This is where the embedded bits sit when the stored image is turned by 180
                    // degrees.
                    rotatedArray[0, 0, 0, y, z] = originalArray[0, 0, 0, fullXSize - y - 1, fullYSize - z - 1];
                }
            }

            return rotatedArray;
        }

        /// <summary>
        /// Returns a new array where the first index is reversed and the second is kept.
        /// </summary>
        private ushort[,] FullFlipVertically(ushort[,] originalArray)
        {
            int xSize = originalArray.GetLength(0);
            int ySize = originalArray.GetLength(1);
            ushort[,] rotatedArray = new ushort[xSize, ySize];

            for (int y = 0; y < ySize; y++)
            {
                for (int x = 0; x < xSize; x++)
                {
                    rotatedArray[x, y] = originalArray[xSize - x - 1, y];
                }
            }

            return rotatedArray;
        }

        /// <summary>
        /// Same partial copy as Rotate180, but only the row index (dimension 3) is mirrored, so
        /// columns keep their positions.
        /// </summary>
        private ushort[, , , ,] FlipVertically(ushort[, , , ,] originalArray)
        {
            int fullXSize = originalArray.GetLength(3);
            int fullYSize = originalArray.GetLength(4);
            int targetX = fullXSize / 3;
            int xStart = targetX;
            int targetY = fullYSize / 3;
            int yStart = targetY;
            int checksumPixelCount = 128;
            ushort[, , , ,] rotatedArray = new ushort[1, 1, 1, fullXSize, fullYSize];

            // map cross of pixels through the vertical flip
            for (int y = yStart; y < yStart + targetY; y++)
            {
                for (int x = xStart; x < xStart + targetX; x++)
                {
                    // Mirroring rows keeps the central block within the middle third of the rows.
                    rotatedArray[0, 0, 0, x, y] = originalArray[0, 0, 0, fullXSize - x - 1, y];
                }
            }

            // map pixels to extra space through the vertical flip
            for (int x = 0, y = 0; y < fullXSize && x < checksumPixelCount; y++)
            {
                for (int z = 0; z < fullYSize && x < checksumPixelCount; x++, z++)
                {
                    // The first 128 positions take pixels from the mirrored rows, so a checksum in
                    // the original's bottom rows ends up where GetEmbeddedChecksum reads.
                    rotatedArray[0, 0, 0, y, z] = originalArray[0, 0, 0, fullXSize - y - 1, z];
                }
            }

            return rotatedArray;
        }

        // construct from FITS file
        public Frame(FrameList frameList, string fileName)
        {
            // Loads a FITS file. It reads the header, validates the axes, reads the big-endian
            // 16-bit samples with the rows reversed, verifies the checksum in three orientations
            // and then stores the result as raw data. Any failure shows a message box and throws
            // FileLoadException.
            excluded = false;
            hasRangedData = false;
            hasScaledData = false;

            this.frameList = frameList;
            name = Path.GetFileNameWithoutExtension(fileName);

            // load image
            Fits myFits = null;
            ImageHDU imageHDU;

            // Opening the file and reading the first HDU as an image are both guarded; any failure
            // closes the Fits object if it was created.
            try
            {
                myFits = new Fits(fileName);
                imageHDU = (ImageHDU)myFits.GetHDU(0);
            }
            catch
            {
                if (myFits != null)
                {
                    myFits.Close();
                }

                MessageBox.Show("Error - unable to read FITS file");
                throw new FileLoadException();
            }

            Header myHeader = imageHDU.Header;

            // try to read fits headers
            int bitpix;

            if (myHeader.ContainsKey("BITPIX"))
            {
                bitpix = myHeader.GetIntValue("BITPIX");
            }

            // Defaults of scale 1 and zero 0 apply when the header lacks the keys, giving physical
            // = stored value.
            bScale = 1;

            if (myHeader.ContainsKey("BSCALE"))
            {
                bScale = Double.Parse(myHeader.FindCard("BSCALE").Value, CultureInfo.InvariantCulture);
            }

            bZero = 0;

            if (myHeader.ContainsKey("BZERO"))
            {
                bZero = Double.Parse(myHeader.FindCard("BZERO").Value, CultureInfo.InvariantCulture);
            }

            exposureTime = 0;

            if (myHeader.ContainsKey("EXPTIME"))
            {
                exposureTime = Double.Parse(myHeader.FindCard("EXPTIME").Value, CultureInfo.InvariantCulture);
            }

            // Both offsets must be present; either one alone leaves bayerOffset unknown.
            if (myHeader.ContainsKey("BAYOFFX") && myHeader.ContainsKey("BAYOFFY"))
            {
                int bayX = int.Parse(myHeader.FindCard("BAYOFFX").Value, CultureInfo.InvariantCulture);
                int bayY = int.Parse(myHeader.FindCard("BAYOFFY").Value, CultureInfo.InvariantCulture);
                bayerOffset = new System.Drawing.Point(bayX, bayY);
            }

            // The data length is the file size minus the header bytes and is used to reject files
            // too short for the image.
            int[] axes = imageHDU.Axes;
            long headerSize = myHeader.Size;
            long dataLength = new FileInfo(fileName).Length - headerSize;

            // Needs two positive axes, a byte count that fits in an int (2 bytes per sample), and
            // enough data after the header. For example, 1000x1000 needs 2,000,000 bytes.
            if (axes == null || axes.Length < 2 || axes[0] <= 0 || axes[1] <= 0 ||
                (long)axes[0] * axes[1] * 2 > int.MaxValue ||
                (long)axes[0] * axes[1] * 2 > dataLength)
            {
                myFits.Close();
                MessageBox.Show("Error - unable to read FITS file");
                throw new FileLoadException();
            }

            // axes[1] is taken as the width and axes[0] as the height; only one band is read.
            xSize = axes[1];
            ySize = axes[0];
            bSize = 1;
            myFits.Close();

            // copy the fits data into an internal array.
            FileInfo fileInfo = new FileInfo(fileName);
            FileStream fileStream = fileInfo.OpenRead();

            // Skips the header one byte at a time so the stream is positioned at the start of the
            // data.
            for (long i = 0; i < headerSize; i++)
            {
                fileStream.ReadByte();
            }

            // Reads one band of 16-bit samples in a single call.
            int nBytes = xSize * ySize * 2;
            byte[] byteArray = new byte[nBytes];
            fileStream.Read(byteArray, 0, nBytes);
            fileStream.Close();

            int index = 0;
            byte[] pijel = new byte[2];
            // Rows are filled from the last one up, so the file's first row becomes the bottom
            // row. This undoes the row reversal in Save.
            ushort[, , , ,] valArray1 = new ushort[1, 1, 1, ySize, xSize];
            int y;
            int x;
            int xSize2;
            int ySize2;

            // Four cases by transform: plain unsigned, scaled unsigned, signed plus zero, and
            // signed times scale plus zero.
            if (bZero == 0 && bScale == 1)
            {
                for (ySize2 = ySize - 1; ySize2 >= 0; ySize2--)
                {
                    for (x = 0; x < xSize; x++)
                    {
                        // FITS bytes are big-endian. Swapping them into pijel lets BitConverter
                        // read the value on a little-endian host.
                        pijel[1] = byteArray[index++];
                        pijel[0] = byteArray[index++];
                        valArray1[0, 0, 0, ySize2, x] = System.BitConverter.ToUInt16(pijel, 0);
                    }
                }
            }
            else if (bZero == 0)
            {
                for (y = ySize - 1; y >= 0; y--)
                {
                    for (xSize2 = 0; xSize2 < xSize; xSize2++)
                    {
                        pijel[1] = byteArray[index++];
                        pijel[0] = byteArray[index++];
                        // With only BSCALE set, samples are read unsigned and multiplied. For
                        // example, 1000 with BSCALE 2 gives 2000.
                        valArray1[0, 0, 0, y, xSize2] = (ushort)(BitConverter.ToUInt16(pijel, 0) * bScale);
                    }
                }
            }
            else if (bScale == 1)
            {
                for (xSize2 = ySize - 1; xSize2 >= 0; xSize2--)
                {
                    for (ySize2 = 0; ySize2 < xSize; ySize2++)
                    {
                        pijel[1] = byteArray[index++];
                        pijel[0] = byteArray[index++];
                        // BITPIX 16 samples are signed, as Save writes them. For example, a stored
                        // 1000 with BZERO 32768 becomes 33768, and a stored -32768 becomes 0.
                        valArray1[0, 0, 0, xSize2, ySize2] = (ushort)(BitConverter.ToInt16(pijel, 0) + bZero);
                    }
                }
            }
            else
            {
                // General case: physical = stored * BSCALE + BZERO. For example, stored -100 with
                // scale 2 and zero 32768 gives 32568.
                for (xSize2 = ySize - 1; xSize2 >= 0; xSize2--)
                {
                    for (ySize2 = 0; ySize2 < xSize; ySize2++)
                    {
                        pijel[1] = byteArray[index++];
                        pijel[0] = byteArray[index++];
                        valArray1[0, 0, 0, xSize2, ySize2] = (ushort)(BitConverter.ToInt16(pijel, 0) * bScale + bZero);
                    }
                }
            }

            // The image passes when no checksum applies (computed is null) or when the computed
            // checksum matches the bits embedded in the pixels.
            byte[] computedChecksum = GetComputedChecksum(valArray1);
            bool alteredData = computedChecksum != null && !ByteArraysMatch(computedChecksum, GetEmbeddedChecksum(valArray1));
            
            // If the pixel bits do not match, a checksum string in the ATIKCKSM header card is
            // accepted as an alternative.
            if (alteredData && myHeader.ContainsKey("ATIKCKSM"))
            {
                byte[] ebyte_arr = System.Text.Encoding.ASCII.GetBytes(myHeader.GetStringValue("ATIKCKSM"));
                alteredData = !ByteArraysMatch(computedChecksum, ebyte_arr);
            }

            // Still unmatched, the check is retried on the image turned by 180 degrees, with both
            // checksums recomputed from the turned copy.
            if (alteredData)
            {
                ushort[, , , ,] valArray = Rotate180(valArray1);
                computedChecksum = GetComputedChecksum(valArray);
                alteredData = computedChecksum != null && !ByteArraysMatch(computedChecksum, GetEmbeddedChecksum(valArray));
            }

            // Last retry: the image with its rows mirrored. This is always compared against the
            // original array, not the turned one.
            if (alteredData)
            {
                ushort[, , , ,] valArray = FlipVertically(valArray1);
                computedChecksum = GetComputedChecksum(valArray);
                alteredData = computedChecksum != null && !ByteArraysMatch(computedChecksum, GetEmbeddedChecksum(valArray));
            }

            // In advanced mode a mismatch only triggers a notice and the load continues.
            if (alteredData && GlobalProperties.ShowAdvancedOptions)
            {
                MessageBox.Show("Checksum violation overridden");
                alteredData = false;
            }

            // The unmodified valArray1 is what gets stored; the turned and flipped copies were
            // only used for checking.
            if (alteredData)
            {
                MessageBox.Show("Error loading FITS file - image not recognized as an Ixsalin image");
                throw new FileLoadException();
            }

            // fill array
            StoreData(valArray1, rawDataFileInfo);
        }

        /// <summary>
        /// Clears the scaled cache when a different ScaleInfo is given, by the != comparison, so
        /// the next GetScaledImage remaps with it.
        /// </summary>
        public void SetScaleParameters(ScaleInfo scaleInfo)
        {
            if (this.scaleInfo != scaleInfo)
            {
                hasScaledData = false;
            }

            this.scaleInfo = scaleInfo;
        }

        /// <summary>
        /// Offset of this frame's first marker from the reference frame's first marker, plus 10 on
        /// each axis. For example, this (110,60) against reference (100,50) gives (20,20). Returns
        /// null unless both frames have annotations.
        /// </summary>
        public Point GetPanOffset()
        {
            if (frameList.referenceFrame != null && frameList.referenceFrame.imageAnnotations.Count > 0 && imageAnnotations.Count > 0)
            {
                Point referencePos = ((ImageMarker)(frameList.referenceFrame.imageAnnotations[0])).imageLocation;
                Point thisPos = ((ImageMarker)(imageAnnotations[0])).imageLocation;
                // The first annotation of each frame is cast to ImageMarker; SetImageMarker keeps
                // it as the only annotation.
                return new Point(
                    thisPos.x - referencePos.x + 10,
                    thisPos.y - referencePos.y + 10);
            }

            return null;
        }

        /// <summary>
        /// Updates the tab title as well, if a tab is attached.
        /// </summary>
        public void SetName(String name)
        {
            this.name = name;
            SetTabName(name);
        }

        private void SetTabName(String tabName)
        {
            if (imageDisplayTab != null)
            {
                imageDisplayTab.SetName(tabName);
            }
        }

        // everything depending on the list's data can be redone
        public void OnDataChanged()
        {
            // Re-runs processing from the node that the parent node feeds, with replaceFrameList
            // false. frameList.parentNode must be set.
            if (frameList.parentNode.OutputNode != null)
            {
                frameList.parentNode.OutputNode.Process(false);
            }
        }

        public void ToggleExclude()
        {
            Exclude(!excluded);
        }

        /// <summary>
        /// Refreshes this frame's tab before re-running the pipeline, so the display reflects the
        /// new state first.
        /// </summary>
        public void Exclude(bool excludeFrame)
        {
            excluded = excludeFrame;
            UpdateImageDisplayTab();
            OnDataChanged();
        }

        private void UpdateImageDisplayTab()
        {
            if (imageDisplayTab != null)
            {
                imageDisplayTab.UpdateTab();
            }
        }

        /// <summary>
        /// Reference equality with the list's current reference frame.
        /// </summary>
        public bool IsReferenceFrame()
        {
            return (frameList.referenceFrame == this);
        }

        // does the work of SetReferenceFrame, with no trigger
        public void SetAsReferenceFrame(bool triggerAction)
        {
            // The old reference frame is kept so its tab can be redrawn without its reference
            // state.
            Frame oldRefFrame = frameList.referenceFrame;
            frameList.referenceFrame = this;
            // A reference frame is never left excluded.
            excluded = false;

            if (oldRefFrame != null)
            {
                oldRefFrame.UpdateImageDisplayTab();
            }

            UpdateImageDisplayTab();

            if (triggerAction)
            {
                OnDataChanged();
            }
        }

        /// <summary>
        /// Replaces all annotations with one marker. The tab must already be attached, because
        /// ResetPanOffset is called without a null check.
        /// </summary>
        public void SetImageMarker(ImageMarker imageMarker)
        {
            imageAnnotations.Clear();
            imageAnnotations.Add(imageMarker);
            // Pan offsets derive from marker positions (GetPanOffset), so the tab's offset is
            // reset after the marker changes.
            imageDisplayTab.ResetPanOffset();
            OnDataChanged();
        }

        public void ClearImageMarker()
        {
            imageAnnotations.Clear();
            OnDataChanged();
        }

        /// <summary>
        /// Returns the first marker hit by the point, skipping annotations of other types, or null
        /// if none is hit.
        /// </summary>
        public ImageMarker GetHitMarker(Point imageLocation)
        {
            foreach (IAnnotation element in imageAnnotations)
            {
                if (element is ImageMarker)
                {
                    ImageMarker imageMarker = (ImageMarker)element;
                    if (imageMarker.HitByPoint(imageLocation))
                    {
                        return imageMarker;
                    }
                }
            }

            return null;
        }

        // used just after creation
        public void SetImageDisplayTab(ImageDisplayTab imageDisplayTab)
        {
            // Must be called before SetImageMarker, which uses the tab directly.
            this.imageDisplayTab = imageDisplayTab;
        }

        /// <summary>
        /// Maps 16-bit data into 14 bits.
        /// </summary>
        public static Image RangeImage(Image rawImage)
        {
            // map images from [0-65535] to [0-16383]  (= 14 bits)
            Image rangedImage = new Image();
            rangedImage.Create(rawImage.SizeX, rawImage.SizeY, 1, 1, rawImage.SizeB, PixelTypes.Pixel2Byte);

            try
            {
                // if image is mono use the scaling method otherwise use dividing

                if (rawImage.SizeB == 1)
                {
                    // A single band is stretched from its own range to 0..16383.
                    rangedImage.ScaleToRange(rawImage, 0.0f, 16383.0f);
                }
                else
                {
                    // Colour images are divided by 4, which fixes the mapping and keeps band
                    // ratios. For example, 65535 becomes about 16383.
                    rangedImage.Divide(rawImage, 4.0f);
                }
            }
            catch
            {
                // On failure the newly created, unfilled image is still returned.
                MessageBox.Show("Error ranging image!");
            }

            return rangedImage;
        }

        /// <summary>
        /// Remaps the ranged image with this frame's scaleInfo; the result is a new image.
        /// </summary>
        private Image ScaleImage(Image rangedImage)
        {
            Image scaledImage = ScaleControl.RemapNondisplayedImage(rangedImage, scaleInfo);

            return scaledImage;
        }

        /// <summary>
        /// Reads only the first xSize*ySize samples, one band, from the raw file into a [ySize,
        /// xSize] array and returns them as a one-band double-precision image.
        /// </summary>
        public unsafe Image GetRawDataAsDoublePrecisionImage()
        {
            // get the data
            int nBytes = xSize * ySize * 2;
            byte[] byteArray = new byte[nBytes];

            using (FileStream fs = rawDataFileInfo.OpenRead())
            {
                fs.Read(byteArray, 0, nBytes);
                fs.Close();
            }

            ushort[,] dataArray = new ushort[ySize, xSize];

            fixed (ushort* src = &dataArray[0, 0])
            {
                Marshal.Copy(byteArray, 0, (IntPtr)src, nBytes);
            }

            // make the image
            Image image = new Image();
            // Pixels are converted from 16-bit to double by SetPixels.
            image.Create(xSize, ySize, 1, 1, 1, PixelTypes.PixelDouble);
            image.SetPixels(0, 0, dataArray);

            return image;
        }

        public Image GetRawImage()
        {
            return RetrieveImage(rawDataFileInfo);
        }

        /// <summary>
        /// Uses the cached file when the flag is set; otherwise it ranges the raw data, writes the
        /// cache, sets the flag and returns the new image. The caller owns the returned image.
        /// </summary>
        public Image GetRangedImage()
        {
            if (hasRangedData)
            {
                return RetrieveImage(rangedDataFileInfo);
            }
            else
            {
                // get the raw image
                Image rawImage = RetrieveRawImage();

                // range the image
                Image rangedImage = RangeImage(rawImage);
                // The raw image is only an intermediate here, so it is disposed straight away.
                rawImage.Dispose();

                // store the ranged image
                StoreImage(rangedImage, rangedDataFileInfo);
                hasRangedData = true;
                return rangedImage;
            }
        }

        /// <summary>
        /// Same caching pattern one level up: on a miss it builds the ranged image (which may fill
        /// that cache too), remaps it with scaleInfo and stores the scaled result.
        /// </summary>
        public Image GetScaledImage()
        {
            if (hasScaledData)
            {
                return RetrieveImage(scaledDataFileInfo);
            }
            else
            {
                // get the scaled image
                Image rangedImage = GetRangedImage();
                Image scaledImage = ScaleImage(rangedImage);
                // The ranged image came from GetRangedImage and is owned here, so it is disposed
                // after scaling.
                rangedImage.Dispose();

                // store the scaled image
                StoreImage(scaledImage, scaledDataFileInfo);
                hasScaledData = true;

                return scaledImage;
            }
        }

        // We must save using the specified linear transform to reproduce the
        // same data.  This will result in a smaller dynamic range and loss of 
        // data quality when scaling has occured, but it's better than saving
        // 16-bit JPEGs made "pretty" by the scale.
        public void Save(String fileName)
        {
            // obtain the data
            ushort[, , , ,] dataArray1 = RetrieveData(rawDataFileInfo);
            // The checksum comes from the raw data before the low bits are overwritten. This is
            // valid because the CRC region excludes the first 128 pixels. If no checksum applies,
            // InsertChecksum returns false and leaves the data unchanged.
            byte[] computedChecksum = GetComputedChecksum(dataArray1);
            InsertChecksum(dataArray1, computedChecksum);

            short[][] shortData = new short[ySize][];

            // zero-level & scale the data
            for (int i = 0; i < ySize; i++)
            {
                shortData[i] = new short[xSize];

                for (int j = 0; j < xSize; j++)
                {
                    // Inverts the load transform, stored = (physical - BZERO) / BSCALE, and writes
                    // rows bottom-up. For example, physical 33768 with zero 32768 and scale 1
                    // gives 1000.
                    shortData[i][j] = (short)((dataArray1[0, 0, 0, ySize - i - 1, j] - bZero) / bScale);
                }
            }

            // write data to the FITS file
            BasicHDU imageHDU = FitsFactory.HDUFactory(shortData);
            Header myHeader = imageHDU.Header;
            myHeader.AddValue("BSCALE", bScale, "physical = BZERO + BSCALE*array_value");
            myHeader.AddValue("BZERO", bZero, "physical = BZERO + BSCALE*array_value");
            Fits myFits = new Fits();
            myFits.AddHDU(imageHDU); // write image to fits image

            // save the file
            try
            {
                // FileMode.Create replaces any existing file. Write errors are reported by a
                // message box, not thrown.
                using (FileStream fileStream = new FileStream(fileName, FileMode.Create))
                {
                    using (BufferedDataStream bufferedDataStream = new BufferedDataStream(fileStream))
                    {
                        myFits.Write(bufferedDataStream);
                    }
                }
            }
            catch
            {
                MessageBox.Show("Error - unable to save FITS file");
            }
        }

        /// <summary>
        /// Finds the first unused name of the form folder + prefix + "Data" + a 9-digit index +
        /// ".dat". For example, if RawData000000001.dat exists, the name is RawData000000002.dat.
        /// The file is created empty so later calls skip that name.
        /// </summary>
        private static FileInfo GetDataFileInfo(string fileNamePrefix)
        {
            int fileNameIndex = 1;
            string name;

            // The folder string is concatenated directly with the prefix, with no path separator
            // added.
            while (System.IO.File.Exists(name = String.Format("{0}{1}Data{2,9:D9}.dat", GlobalProperties.imageDataFolder, fileNamePrefix, fileNameIndex)))
            {
                fileNameIndex++;
            }

            FileInfo fileInfo = new FileInfo(name);
            // Creating the file reserves the name for this frame.
            FileStream fs = fileInfo.OpenWrite(); // creates the file
            fs.Close();

            return fileInfo;
        }

        private static FileInfo GetRawDataFileInfo()
        {
            return GetDataFileInfo("Raw");
        }

        private static FileInfo GetRangedDataFileInfo()
        {
            return GetDataFileInfo("Ranged");
        }

        private static FileInfo GetScaledDataFileInfo()
        {
            return GetDataFileInfo("Scaled");
        }

        /// <summary>
        /// Computes pRange raised to (dVal/255)^logFactor, plus pMin. For example, dVal 255 gives
        /// pRange + pMin, and dVal 0 gives 1 + pMin when logFactor is positive.
        /// </summary>
        private UInt16 ReverseQuasiGammalogTransform(int dVal, double pMin, double pRange, double logFactor)
        {
            // Uses exp(t * ln pRange), which equals pRange to the power t.
            UInt16 pix = (UInt16)(Math.Exp(Math.Pow(dVal / 255.0, logFactor) * Math.Log(pRange)) + pMin);
            return pix;
        }

        /// <summary>
        /// Balances the colour at one pixel by scaling each band so the pixel's three components
        /// equal their mean. The result is stored as the scaled image, so it stays until the scaled
        /// cache is cleared. The image must have at least three bands.
        /// </summary>
        public void UsePixelAsGreyReference(System.Drawing.Point pixelLocation)
        {
            using (Image image = GetScaledImage())
            {
                // Rescale images to ensure origin pixel has equal components across all bands.
                double[] components = new double[3];
                double sum = 0;

                for (int i = 0; i < 3; i++)
                {
                    // Band i of the pixel at the given location is read from the scaled image.
                    components[i] = image.get_Pixel(pixelLocation.X, pixelLocation.Y, 0, 0, i);
                    sum += components[i];
                }

                double mean = sum / 3.0;

                for (int j = 0; j < 3; j++)
                {
                    // For components (100, 200, 300) the mean is 200, giving factors 2, 1 and
                    // about 0.667. A zero component keeps factor 1 to avoid dividing by zero.
                    double factor = components[j] == 0 ? 1.0 : (mean / components[j]);
                    Point point = new Point(0.0f, 0.0f, 0.0f, 0.0f, j);
                    // The region set here starts at band j and spans one step in the band
                    // dimension, so Multiply scales that band's samples by its factor.
                    image.SetROICuboid(point, 0, 0, 0, 0, 1);
                    image.Multiply((float)factor);
                }

                image.SetROINone();
                // The ROI is cleared before storing so GetPixels in StoreImage reads the whole
                // image; the scaled flag is then set.
                StoreScaledImage(image);
            }
        }

        /// <summary>
        /// Forwards new images to the tab if one is attached; otherwise it does nothing.
        /// </summary>
        public void UpdateDisplayedImages(Image rangedImage, Image scaledImage)
        {
            if (imageDisplayTab != null)
            {
                imageDisplayTab.UpdateDisplayedImages(rangedImage, scaledImage);
            }
        }		
    }
}
