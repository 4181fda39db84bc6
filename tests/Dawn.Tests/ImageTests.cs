/*
 * Tests the image object's pixel conversions, arithmetic, regions of interest, maps, filters,
 * resampling, serialisation and its use inside a Frame. Make builds a single-band float image from
 * values given row by row, and Values flattens every pixel in band, t, z, y, x order, with x
 * varying fastest. Most assertions state exact expected values, so each test also shows how the
 * library rounds, clamps and treats pixels outside an image.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Altevan.ImageObjects;
using Xunit;
using Image = Altevan.ImageObjects.Image;
using Point = Altevan.ImageObjects.Point;

namespace Dawn.Tests
{
	public class ImageTests
	{
		static Image Make(int w, int h, params double[] v)
		{
			// One plane, one time point and one band of float pixels, with w columns and h rows.
			Image image = new Image(w, h, 1, 1, 1, PixelTypes.PixelFloat);
			double[,] a = new double[h, w];
			// BlockCopy counts bytes, eight per double, so the values fill a[h, w] row by row;
			// fewer values leave trailing zeros.
			Buffer.BlockCopy(v, 0, a, 0, v.Length * 8);
			image.SetPixels(a);
			return image;
		}

		static double[] Values(Image image)
		{
			// Enumerating a multidimensional array with Cast walks it in row-major order, so the
			// last index, x, varies fastest.
			double[,,,,] a = new double[image.SizeB, image.SizeT, image.SizeZ, image.SizeY, image.SizeX];
			image.GetPixels(a);
			return a.Cast<double>().ToArray();
		}

		[Fact]
		public void PixelsConvertBetweenArraysAndTypes()
		{
			// Three columns, one row and two bands of 16-bit pixels, all zero at creation.
			Image image = new Image(3, 1, 1, 1, 2, PixelTypes.Pixel2Byte);
			Assert.Equal(new double[6], Values(image));
			// Only band 1 is written: -3.4 clamps to 0, 2.5 rounds to 3 and 70000 clamps to 65535,
			// while band 0 stays zero.
			image.SetPixels(0, 0, 0, 0, 1, new double[,] { { -3.4, 2.5, 70000 } });
			Assert.Equal(new double[] { 0, 0, 0, 0, 3, 65535 }, Values(image));
			float[,,,] band = new float[1, 1, 1, 3];
			image.GetPixels(0, 0, 0, 0, 1, band);
			Assert.Equal(new float[] { 0, 3, 65535 }, band.Cast<float>());
			// The indexer takes x first and the band last, so [1, 0, 0, 0, 1] is band 1 at x = 1,
			// while the two-argument form reads band 0.
			Assert.Equal(3, image[1, 0, 0, 0, 1]);
			// A point at x = 2.9 reads pixel 2's value, 65535.
			Assert.Equal(65535, image[new Point(2.9f, 0, 0, 0, 1)]);
			Assert.Equal(0, image[1, 0]);
			// x = 3 lies one past the width of 3 and throws.
			Assert.Throws<ArgumentOutOfRangeException>(() => image[3, 0]);
		}

		[Fact]
		public void ArithmeticTakesSelfOperandsClampsAndNeverDividesToNaN()
		{
			Image a = Make(2, 2, 1, 2, 3, 4), b = Make(2, 2, 4, 3, 2, 0);
			Image sum = new Image();
			// A result image created by an operation takes its operands' float pixel type.
			sum.Add(a, b);
			Assert.Equal(PixelTypes.PixelFloat, sum.PixelType);
			Assert.Equal(new double[] { 5, 5, 5, 4 }, Values(sum));
			// The result can also be an operand: 5−4, 5−3, 5−2 and 4−0 give 1, 2, 3 and 4, clamped
			// to 2 to 4 as 2, 2, 3, 4.
			sum.Subtract(sum, b, 2, 4);
			Assert.Equal(new double[] { 2, 2, 3, 4 }, Values(sum));
			// In place: 1·4, 2·3, 3·2 and 4·0.
			a.Multiply(a, b);
			Assert.Equal(new double[] { 4, 6, 6, 0 }, Values(a));
			// 0 / 0 in the last pixel gives 0, not NaN.
			a.Divide(a, b);
			Assert.Equal(new double[] { 1, 2, 3, 0 }, Values(a));
			// Dividing by zero zeroes every pixel.
			a.Divide(0f);
			Assert.Equal(new double[4], Values(a));
		}

		[Fact]
		public void RegionsOfInterestLimitOperationsAndStatistics()
		{
			Image image = new Image(2, 1, 1, 1, 2, PixelTypes.PixelDouble);
			image.SetPixels(new double[,,,,] { { { { { 2, 4 } } } }, { { { { 4, 4 } } } } });
			// The cuboid limits the next two operations to band 1: band 0 keeps 2 and 4, while
			// band 1's 4s become 4·2 + 1 = 9 and are clamped to the maximum 8.5.
			image.SetROICuboid(new Point(0, 0, 0, 0, 1), 0, 0, 0, 0, 1);
			image.Multiply(2f);
			image.Add(1f, 0f, 8.5f);
			Assert.Equal(new double[] { 2, 4, 8.5, 8.5 }, Values(image));
			image.SetROINone();
			double min, max, mean, sd;
			// With no region, statistics cover all four pixels: 2, 4, 8.5 and 8.5, mean 5.75.
			image.PixelStatistics(out min, out max, out mean, out sd);
			Assert.Equal(new[] { 2, 8.5, 5.75 }, new[] { min, max, mean });

			Image mask = new Image(2, 1, 1, 1, 2, PixelTypes.PixelBoolean);
			// The mask is true where the image lies within 3 to 9, so only the 2 is left out of
			// the region.
			mask.SetWhereWithin(image, 3, 9);
			image.SetROIFromImage(new Point(), mask);
			image.PixelStatisticsWithinROI(out min, out max, out mean, out sd);
			// Over 4, 8.5 and 8.5 the mean is 7 and the squared deviations 9, 2.25 and 2.25 sum to
			// 13.5; dividing by the count 3 gives 4.5, so the deviation is the population one.
			Assert.Equal(new[] { 4, 8.5, 7, Math.Sqrt(4.5) }, new[] { min, max, mean, sd });
			// PixelRange ignores the region and still sees the 2.
			image.PixelRange(out min, out max);
			Assert.Equal(new[] { 2, 8.5 }, new[] { min, max });
		}

		[Fact]
		public void MapsMasksAndRanges()
		{
			Image image = Make(3, 1, 10, 20, 30);
			Image scaled = new Image(3, 1, 1, 1, 1, PixelTypes.Pixel2Byte);
			// 10, 20 and 30 are stretched over 0 to 3 and stored as 0, 1 and 3 in 2-byte pixels.
			scaled.ScaleToRange(image, 0, 3);
			Assert.Equal(new double[] { 0, 1, 3 }, Values(scaled));
			Image map = new Image(4, 1, 1, 1, 1, PixelTypes.Pixel2Byte);
			map.SetPixels(new ushort[] { 7, 6, 5, 4 });
			// Values 0 and 1 read map entries 7 and 6; 3, above the range maximum 2, reads entry
			// 2, which is 5.
			scaled.ApplyMap(scaled, map, 0, 2);
			Assert.Equal(new double[] { 7, 6, 5 }, Values(scaled));
			Image not = new Image();
			// Zero becomes 1, and any nonzero value, negative included, becomes 0.
			not.LogicalNOT(Make(3, 1, 0, 1, -2));
			Assert.Equal(new double[] { 1, 0, 0 }, Values(not));
			Image copy = new Image();
			// Converting to 1-byte pixels keeps values that fit in a byte.
			copy.Copy(image, PixelTypes.Pixel1Byte);
			Assert.Equal(PixelTypes.Pixel1Byte, copy.PixelType);
			Assert.Equal(new double[] { 10, 20, 30 }, Values(copy));
		}

		[Fact]
		public void FiltersKeepLevelsAndFindEdges()
		{
			Image flat = Make(3, 3, Enumerable.Repeat(6.0, 9).ToArray());
			Image mask = Make(3, 3, 1, 1, 1, 1, 0, 1, 1, 1, 1);
			Image smooth = new Image(), weight = new Image();
			// Filtering the masked image and the mask with the same recursive filter, then
			// dividing, restores the level 6 everywhere, including the masked-out centre.
			smooth.Multiply(flat, mask);
			smooth.RecursiveSpatialFilter(smooth, 0.8f);
			weight.RecursiveSpatialFilter(mask, 0.8f);
			smooth.Divide(smooth, weight);
			foreach (double v in Values(smooth))
				Assert.Equal(6, v, 5);
			Image result = new Image();
			// With borders extended, a flat image stays at 6 to five decimals after the Gaussian
			// and after sharpening.
			result.FilterWithGaussian(flat, false, FirOperations.ExtendBorders, 1.5f);
			Assert.All(Values(result), v => Assert.Equal(6, v, 5));
			result.Sharpen(flat, 1, KernelShapes.Circle);
			Assert.All(Values(result), v => Assert.Equal(6, v, 5));
			// At the centre the mask is 0 and its 3 × 3 mean is 8/9, so the high pass gives 0 −
			// 8/9.
			result.HighPassFilter(mask, 1, KernelShapes.Square);
			Assert.Equal(-8.0 / 9, Values(result)[4], 5);
			// The result is 4·pixel minus its four neighbours, with extended borders: centre 0 − 4
			// = −4, an edge middle 4 − 3 = 1, a corner 4 − 4 = 0.
			result.FilterWithLaplacian(mask, false, FirOperations.ExtendBorders);
			Assert.Equal(new double[] { 0, 1, 0, 1, -4, 1, 0, 1, 0 }, Values(result));
			// Every 3 × 3 window touches the zero centre, so erosion clears the whole mask.
			mask.ErodeWithSquare(mask, 3);
			Assert.Equal(new double[9], Values(mask));
		}

		[Fact]
		public void ExtractRectangleShiftsItselfWithZerosOutside()
		{
			Image image = Make(3, 2, 1, 2, 3, 4, 5, 6);
			// The 2 × 2 output starts at source (−1, 1): only output (1, 0) falls on a source
			// pixel, (0, 1) = 4, and the rest lie outside and become 0.
			image.ExtractRectangle(image, ResamplingTypes.Bicubic, new Point(-1, 1), 2, 2, 1f, false);
			Assert.Equal(new double[] { 0, 4, 0, 0 }, Values(image));
			Image half = new Image();
			// Halfway between 2 and 4 gives 3; the second sample, at x = 1.5, lies past the last
			// pixel and gives 0.
			half.ExtractRectangle(Make(2, 1, 2, 4), ResamplingTypes.Bilinear, new Point(0.5f, 0), 2, 1, 1f, false);
			Assert.Equal(new double[] { 3, 0 }, Values(half));
			Image flat = new Image(3, 1, 1, 1, 1, PixelTypes.Pixel2Byte);
			// The flat 1000 survives bicubic sampling at x = 0.3 and 1.3, but x = 2.3 lies past
			// the last pixel and gives 0.
			flat.ExtractRectangle(Make(3, 3, Enumerable.Repeat(1000.0, 9).ToArray()), ResamplingTypes.Bicubic, new Point(0.3f, 1), 3, 1, 1f, false);
			Assert.Equal(new double[] { 1000, 1000, 0 }, Values(flat));
		}

		[Fact]
		public void SerialisesAndDestroys()
		{
			Image image = Make(2, 1, 1.5, -2);
			BinaryFormatter formatter = new BinaryFormatter();
			MemoryStream stream = new MemoryStream();
			// A BinaryFormatter round trip keeps float values, negative ones included.
			formatter.Serialize(stream, image);
			stream.Position = 0;
			Image back = (Image)formatter.Deserialize(stream);
			Assert.Equal(new double[] { 1.5, -2 }, Values(back));
			image.Destroy();
			Assert.False(image.IsCreated);
		}

		[Fact]
		public void FrameStoresAndRetrievesAnImage()
		{
			// The folder must exist before a Frame is built.
			Directory.CreateDirectory(GlobalProperties.imageDataFolder);
			// The template skips its constructor, so every field it passes on has its default
			// value.
			Frame template = (Frame)FormatterServices.GetUninitializedObject(typeof(Frame));
			Image image = new Image(2, 1, 1, 1, 3, PixelTypes.Pixel2Byte);
			image.SetPixels(new ushort[,,,,] { { { { { 1, 2 } } } }, { { { { 3, 4 } } } }, { { { { 5, 65535 } } } } });
			Frame frame = new Frame(template, null, image, "f");
			Assert.Equal(Values(image), Values(frame.RetrieveRawImage()));
			// The asserted values match dividing by 4 and dropping the remainder: 3 → 0, 5 → 1,
			// 65535 → 16383.
			Assert.Equal(new double[] { 0, 0, 0, 1, 1, 16383 }, Values(Frame.RangeImage(frame.RetrieveRawImage())));
		}
	}
}
