/*
 * Checks the image library's non-display parts: saving and reading image files, the file type
 * table, warping by control points, colour statistics and classification from outlined patches,
 * and structuring elements. Tests build small images in code with known pixel values, so each
 * expected result can be worked out by hand; the two helpers supply those images and polygon
 * outlines.
 */
using System;
using System.Collections.Generic;
using Altevan.ImageObjects;
using Xunit;

namespace Dawn.Tests
{
	public class FilesTests
	{
		/// <summary>
		/// Value 10x + 30y + 60b peaks at 40 + 90 + 120 = 250 for x 4, y 3, band 2, so three bands
		/// still fit one byte.
		/// </summary>
		static Image MakeImage(int bands)
		{
			Image image = new Image(5, 4, 1, 1, bands, PixelTypes.Pixel1Byte);
			for (int b = 0; b < bands; b++)
				for (int y = 0; y < 4; y++)
					for (int x = 0; x < 5; x++)
						image.set_Pixel(x, y, 0, 0, b, 10 * x + 30 * y + 60 * b);
			return image;
		}

		[Theory]
		[InlineData("png", 1)]
		[InlineData("bmp", 3)]
		public void SavedImageReadsBackWithSameSizesAndPixels(string extension, int bands)
		{
			// A fixed name in the temp folder, deleted at the end of the test.
			string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "files_test." + extension);
			using (Image image = MakeImage(bands))
			using (Image back = new Image())
			{
				Assert.True(image.SaveToFile(path));
				// File reads the header alone: size along each axis and the pixel type of band 0.
				File file = new File(path);
				Assert.Equal(new[] { 5, 4, 1, 1, bands }, new[] { file[Axes.X], file[Axes.Y], file[Axes.Z], file[Axes.T], file[Axes.B] });
				Assert.Equal(PixelTypes.Pixel1Byte, file.get_PixelType(0));
				Assert.True(back.ReadFromFile(path));
				Assert.Equal(new[] { 5, 4, 1, 1, bands }, new[] { back.SizeX, back.SizeY, back.SizeZ, back.SizeT, back.SizeB });
				for (int b = 0; b < bands; b++)
					for (int y = 0; y < 4; y++)
						for (int x = 0; x < 5; x++)
							Assert.Equal(image.get_Pixel(x, y, 0, 0, b), back.get_Pixel(x, y, 0, 0, b));
			}
			System.IO.File.Delete(path);
		}

		[Fact]
		public void UnknownOrMissingFilesFailAndTypesMatchExtensionsIgnoringCase()
		{
			using (Image image = MakeImage(1))
			{
				// An unknown extension fails the save and a missing file fails the read; File on a
				// missing path reports size 0 and no pixel type instead of throwing.
				Assert.False(image.SaveToFile(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "files_test.xyz")));
				Assert.False(image.ReadFromFile(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "files_missing.png")));
				Assert.Equal(0, new File("files_missing.png")[Axes.X]);
				Assert.Equal(PixelTypes.None, new File("files_missing.png").get_PixelType(0));
			}
			FileTypes types = new FileTypes();
			// Lookup ignores case and gives null for an extension the table lacks.
			Assert.Equal("jpg", types["JPG"].Extension);
			Assert.Null(types["fits"]);
			Assert.Equal(1, types["tif"].CompressionTypeCount);
		}

		[Theory]
		[InlineData(ResamplingTypes.NearestNeighbour)]
		[InlineData(ResamplingTypes.Bilinear)]
		[InlineData(ResamplingTypes.Bicubic)]
		public void FirstOrderWarpWithPureShiftMovesPixelByTheShift(ResamplingTypes resampling)
		{
			using (Image from = new Image(10, 8, 1, 1, 1, PixelTypes.PixelFloat))
			using (Image warped = new Image())
			{
				// One bright pixel at (3, 2) in an otherwise zero image.
				from.set_Pixel(3, 2, 200);
				Points image = new Points(), map = new Points();
				foreach (Point p in new[] { new Point(0, 0), new Point(9, 0), new Point(0, 7), new Point(9, 7) })
				{
					image.Add(p);
					// Each corner maps to itself moved by (2, 1), so the first-order fit is a pure
					// shift and every resampling lands the pixel exactly at (5, 3); its old place
					// and the corner, filled from outside the source, are 0.
					map.Add(new Point(p.x + 2, p.y + 1));
				}
				warped.Warp(from, image, map, 1, new Point(0, 0), 1.0f, resampling);
				Assert.Equal(new[] { 10, 8 }, new[] { warped.SizeX, warped.SizeY });
				Assert.Equal(200, warped.get_Pixel(5, 3), 3);
				Assert.Equal(0, warped.get_Pixel(3, 2), 3);
				Assert.Equal(0, warped.get_Pixel(0, 0), 3);
			}
		}

		[Fact]
		public void WarpNeedsEnoughControlPointsForItsOrder()
		{
			// Three point pairs are too few for a second-order fit, and the call throws
			// ArgumentException.
			Points three = new Points { new Point(0, 0), new Point(1, 0), new Point(0, 1) };
			using (Image from = new Image(4, 4))
			using (Image warped = new Image())
				Assert.Throws<ArgumentException>(() => warped.Warp(from, three, three, 2, null, 1.0f, ResamplingTypes.Bilinear));
		}

		/// <summary>
		/// The box's four corners in order round its edge, used as a polygon outline.
		/// </summary>
		static List<System.Drawing.Point> Rectangle(int x0, int y0, int x1, int y1)
		{
			return new List<System.Drawing.Point> { new System.Drawing.Point(x0, y0), new System.Drawing.Point(x1, y0), new System.Drawing.Point(x1, y1), new System.Drawing.Point(x0, y1) };
		}

		[Fact]
		public void ColourClassesFromPatchesClassifyTwoColourImage()
		{
			double[][] colours = { new double[] { 200, 20, 20 }, new double[] { 10, 30, 180 } };
			using (Image image = new Image(6, 4, 1, 1, 3, PixelTypes.Pixel2Byte))
			using (Image labels = new Image())
			{
				// Left three columns take the first colour and right three the second, each band
				// plus (x + y) mod 2, a 0/1 checkerboard.
				for (int y = 0; y < 4; y++)
					for (int x = 0; x < 6; x++)
						for (int b = 0; b < 3; b++)
							image.set_Pixel(x, y, 0, 0, b, colours[x < 3 ? 0 : 1][b] + (x + y) % 2);
				List<ColorStatistics> classes = new List<ColorStatistics> { new ColorStatistics(), new ColorStatistics() };
				// Outline (0,0)-(2,2) covers the 4 pixels x 0..1, y 0..1, band 0 being 200, 201,
				// 201, 200 with mean 200.5; outline (4,1)-(6,4) covers 6 pixels of the second
				// colour, band 2 being 180 or 181.
				classes[0].Create(image, new List<List<System.Drawing.Point>> { Rectangle(0, 0, 2, 2) });
				classes[1].Create(image, new List<List<System.Drawing.Point>> { Rectangle(4, 1, 6, 4) });
				Assert.Equal(4, classes[0].Area);
				Assert.Equal(3, classes[0].NumberOfBands);
				Assert.Equal(200.5f, classes[0].get_Mean(0));
				Assert.Equal(180f, classes[1].get_MinimumValue(2));
				Assert.Equal(181f, classes[1].get_MaximumValue(2));
				// Bands 0 and 1 of class 0 vary together by ±0.5 over 4 pixels: products of 0.25
				// each sum to 1, divided by 4 − 1 gives 1/3.
				Assert.Equal(1f / 3, classes[0][0, 1], 5);

				// Both classifiers label every pixel with its class number counted from 1.
				foreach (bool likelihood in new[] { false, true })
				{
					if (likelihood)
						labels.ClassifyByMaximumLikelihood(image, 1, classes);
					else
						labels.ClassifyByMinimumDistance(image, 1, classes);
					for (int y = 0; y < 4; y++)
						for (int x = 0; x < 6; x++)
							Assert.Equal(x < 3 ? 1 : 2, labels.get_Pixel(x, y));
				}
				// A step of 2 gives a 3 by 2 result; with the extra per-class values, output (2,
				// 1) gets 0, neither class number, while (0, 0) stays class 1.
				labels.ClassifyByMaximumLikelihood(image, 2, classes, new List<float> { 0.5f, 2f });
				Assert.Equal(new[] { 3, 2 }, new[] { labels.SizeX, labels.SizeY });
				Assert.Equal(1, labels.get_Pixel(0, 0));
				Assert.Equal(0, labels.get_Pixel(2, 1));
			}
		}

		[Fact]
		public void StructuringElementReflectedTwiceIsItselfAndExtentMatchesVectors()
		{
			// Hits (1, 0), (0, 2), (−1, −1) and miss (3, −2); the extents span both lists, x −1..3
			// and y −2..2.
			Vectors hits = new Vectors(), misses = new Vectors();
			foreach (float[] v in new[] { new float[] { 1, 0 }, new float[] { 0, 2 }, new float[] { -1, -1 } })
				hits.Add(new Vector { x = v[0], y = v[1] });
			misses.Add(new Vector { x = 3, y = -2 });
			using (StructuringElement se = new StructuringElement())
			{
				se.SetHits(hits);
				se.SetMisses(misses);
				StructuringElementSequence sequence = new StructuringElementSequence { se };
				Assert.Equal(new[] { 3f, 2f }, new[] { sequence.MaximumVector.x, sequence.MaximumVector.y });
				Assert.Equal(new[] { -1f, -2f }, new[] { sequence.MinimumVector.x, sequence.MinimumVector.y });

				// Reflect negates every vector, so the first hit becomes (−1, 0); a second Reflect
				// restores the list in its order.
				se.Reflect();
				Vectors got = new Vectors();
				got.GetStructuringElementHits(se);
				Assert.Equal(-1f, got[0].x);
				se.Reflect();
				got.GetStructuringElementHits(se);
				Assert.Equal(hits.ConvertAll(v => (v.x, v.y)), got.ConvertAll(v => (v.x, v.y)));

				// The sequence holds se itself, so Dual changes se: the miss (3, −2) becomes its
				// only hit.
				sequence.Dual();
				got.GetStructuringElementHits(se);
				Assert.Equal(new[] { (3f, -2f) }, got.ConvertAll(v => (v.x, v.y)));
				Assert.False(se.IsEmpty);
			}
		}

		[Fact]
		public void StructuringElementFromImageTakesNonZeroPixelsAboutTheCentre()
		{
			using (Image image = new Image(3, 3))
			using (StructuringElement se = new StructuringElement())
			using (StructuringElement copy = new StructuringElement())
			{
				// Non-zero pixels (0, 0) and (2, 1) taken about the centre (1, 1) give (−1, −1)
				// and (1, 0).
				image.set_Pixel(0, 0, 1);
				image.set_Pixel(2, 1, 1);
				se.SetHits(image);
				copy.Copy(se);
				// Reflecting se after Copy leaves copy's hits unchanged.
				se.Reflect();
				Vectors got = new Vectors();
				got.GetStructuringElementHits(copy);
				Assert.Equal(new[] { (-1f, -1f), (1f, 0f) }, got.ConvertAll(v => (v.x, v.y)));
				got.GetStructuringElementMisses(copy);
				Assert.Empty(got);
			}
		}

		[Fact]
		public void ColourStatisticsOfOnePixelHaveNoSpread()
		{
			Patch pixel = new Patch();
			// A single pixel, x 3 on row 2: 10·3 + 30·2 = 90 in band 0 and 90 + 60 = 150 in band
			// 1.
			pixel.AddChord(2, 3, 3);
			using (ColorStatistics statistics = new ColorStatistics())
			{
				statistics.Create(MakeImage(2), pixel);
				Assert.Equal(1, statistics.Area);
				Assert.Equal(new[] { 90f, 150f }, new[] { statistics.get_Mean(0), statistics.get_Mean(1) });
				// With one pixel, variance, standard deviation and covariance are all 0.
				Assert.Equal(new[] { 0f, 0f, 0f }, new[] { statistics[0, 0], statistics.get_StandardDeviation(1), statistics[0, 1] });
			}
		}
	}
}
