/*
 * Checks blob analysis on small images drawn as text. Make turns rows of characters into a float
 * image, with '.' as 0, 'X' as 1 and a digit as its own value, and Analyse thresholds that image
 * at 0.5 into a Blobs list. The tests read areas, centres, bounds, intensities, circularity and
 * holes. They then check the connectivity rules, the blobs' live link to the intensity image,
 * patches built from polygons and chords, the parent of merged blob pointers and the runs a line
 * sequencer hands out.
 */
using System.Collections.Generic;
using Altevan.ImageObjects;
using Xunit;
using Image = Altevan.ImageObjects.Image;
using Point = Altevan.ImageObjects.Point;

namespace Dawn.Tests
{
	public class BlobTests
	{
		// Square A (intensity 2..5 rising in x), a 7x7 ring of 9 with a 3x3 hole, square B of 7.
		static readonly string[] Scene =
		{
			"....................",
			".2345.....9999999...",
			".2345.....9999999...",
			".2345.....99...99...",
			".2345.....99...99...",
			"..........99...99...",
			"..........9999999...",
			"..........9999999...",
			"....................",
			"..777...............",
			"..777...............",
			"..777...............",
			"....................",
		};

		static Image Make(string[] rows)
		{
			Image image = new Image(rows[0].Length, rows.Length, 1, 1, 1, PixelTypes.PixelFloat);
			double[,] a = new double[rows.Length, rows[0].Length];
			// The array is indexed [row, column], so a[y, x] takes the x-th character of row y.
			for (int y = 0; y < rows.Length; y++)
				for (int x = 0; x < rows[0].Length; x++)
					a[y, x] = rows[y][x] == '.' ? 0 : rows[y][x] == 'X' ? 1 : rows[y][x] - '0';
			image.SetPixels(a);
			return image;
		}

		static Blobs Analyse(string[] rows)
		{
			Blobs blobs = new Blobs();
			blobs.Analyse(Make(rows), 0.5);
			return blobs;
		}

		[Fact]
		public void AnalyseFindsSquaresAndRingWithTheirFeatures()
		{
			Blobs blobs = Analyse(Scene);
			// Blobs come in scan order: A and the ring both start on row 1 with A to the left, and
			// B lies below them.
			Assert.Equal(3, blobs.Count);
			Blob a = blobs[0], ring = blobs[1], b = blobs[2];
			// A is 4 × 4 = 16, the ring 7 × 7 − 3 × 3 = 40, and B 3 × 3 = 9.
			Assert.Equal(new uint[] { 16, 40, 9 }, new[] { a.Area, ring.Area, b.Area });

			// Weighted by intensity, each row gives (2·1 + 3·2 + 4·3 + 5·4) / 14 = 40/14 ≈ 2.857,
			// while the unweighted centre of area is 2.5.
			Assert.Equal(40f / 14, a.CentreOfMass.x, 4);
			Assert.Equal(2.5f, a.CentreOfMass.y, 4);
			Assert.Equal(2.5f, a.CentreOfArea.x, 4);
			Assert.Equal(13f, ring.CentreOfMass.x, 4);
			Assert.Equal(4f, ring.CentreOfMass.y, 4);
			Assert.Equal(3f, b.CentreOfMass.x, 4);
			Assert.Equal(10f, b.CentreOfMass.y, 4);

			Assert.Equal(new[] { 10, 16, 1, 7 }, new[] { ring.MinimumX, ring.MaximumX, ring.MinimumY, ring.MaximumY });
			Assert.Equal(new uint[] { 4, 4 }, new[] { a.FeretX, a.FeretY });

			// The total is 4 rows × (2 + 3 + 4 + 5) = 56, and the mean is 56 / 16 = 3.5.
			Assert.Equal(56f, a.TotalIntensity, 3);
			Assert.Equal(2f, a.MinimumIntensity);
			Assert.Equal(5f, a.MaximumIntensity);
			Assert.Equal(3.5f, a.MeanIntensity, 4);
			// The ring's total is 40 pixels × 9 = 360.
			Assert.Equal(360f, ring.TotalIntensity, 3);

			Assert.True(ring.Circularity < 0.6f * a.Circularity);
			Assert.True(ring.Circularity < 0.6f * b.Circularity);

			Assert.Equal(0, a.HoleCount);
			Assert.Equal(1, ring.HoleCount);
			Blob hole = ring.Holes[0];
			Assert.Equal(9u, hole.Area);
			Assert.Equal(new[] { 12, 14, 3, 5 }, new[] { hole.MinimumX, hole.MaximumX, hole.MinimumY, hole.MaximumY });
			ring.FillHoles();
			// Filling adds the 9 hole pixels: 40 + 9 = 49.
			Assert.Equal(49u, ring.Area);
			Assert.Equal(0, ring.HoleCount);
		}

		[Fact]
		public void LabelBlobsDrawsLabelsIntoAnImage()
		{
			Blobs blobs = Analyse(Scene);
			Image labels = new Image(20, 13, 1, 1, 1, PixelTypes.PixelFloat);
			// Labels are 1, 2 and 3 in blob order; each of A's cells takes 1, whatever its digit.
			labels.LabelBlobs(blobs);
			for (int y = 0; y < Scene.Length; y++)
				for (int x = 0; x < 20; x++)
				{
					char c = Scene[y][x];
					double expected = c == '.' ? 0 : c == '9' ? 2 : c == '7' ? 3 : 1;
					Assert.Equal(expected, labels.get_Pixel(x, y));
				}
		}

		[Fact]
		public void ConnectivityAndHoleRules()
		{
			// Foreground joins across a diagonal.
			Blobs diagonal = Analyse(new[] { "X..", ".X.", "..X" });
			// Foreground cells that touch only at a corner still join into one blob.
			Assert.Single(diagonal);
			Assert.Equal(3u, diagonal[0].Area);

			// Background does not: the centre is a hole of the diamond.
			Blobs diamond = Analyse(new[] { ".X.", "X.X", ".X." });
			// Background cells do not join across corners, so the centre cannot reach the border
			// and counts as a hole.
			Assert.Single(diamond);
			Assert.Equal(1, diamond[0].HoleCount);

			// Open to the border: no hole, and the island inside is a blob of its own.
			Blobs arch = Analyse(new[] { "XXXXX", "X...X", "X.X.X", "X...X" });
			// The last row's gap lets the inside reach the border, so there is no hole, and the
			// single centre cell forms a blob of its own.
			Assert.Equal(2, arch.Count);
			Assert.Equal(0, arch[0].HoleCount);
			Assert.Equal(1u, arch[1].Area);

			// A closed ring keeps its island inside the hole.
			Blobs nested = Analyse(new[] { "XXXXX", "X...X", "X.X.X", "X...X", "XXXXX" });
			Assert.Single(nested);
			// The hole is 3 × 3 = 9 less the island's 1 cell, giving 8, and the island counts as
			// the hole's own hole.
			Assert.Equal(8u, nested[0].Holes[0].Area);
			Assert.Equal(1, nested[0].Holes[0].HoleCount);
		}

		[Fact]
		public void IntensityFollowsChangesOfTheIntensityImage()
		{
			Image image = Make(new[] { "....", ".23.", "...." });
			Blobs blobs = new Blobs();
			blobs.Analyse(image, 0.5);
			Assert.Equal(5f, blobs[0].TotalIntensity);
			// Pixel (1, 1) changes from 2 to 4 after the analysis. The blob then reads 4 + 3 = 7,
			// so intensities come from the image when they are asked for.
			image.SetPixels(1, 1, new double[,] { { 4 } });
			Assert.Equal(7f, blobs[0].TotalIntensity);
			Assert.Equal(4f, blobs[0].MaximumIntensity);
		}

		[Fact]
		public void PatchesFromPolygonsAndChords()
		{
			Patch rectangle = new Patch(new Points { new Point(0, 0), new Point(4, 0), new Point(4, 3), new Point(0, 3) });
			// The corners (0, 0) to (4, 3) cover 4 × 3 = 12 pixels.
			Assert.Equal(12u, new Blob(rectangle).Area);
			Assert.True(rectangle[new Point(3.5f, 2.5f)]);
			Assert.False(rectangle[new Point(4.5f, 1f)]);

			Patch triangle = new Patch(new List<System.Drawing.Point> { new System.Drawing.Point(0, 0), new System.Drawing.Point(4, 0), new System.Drawing.Point(0, 4) });
			Assert.Equal(6u, new Blob(triangle).Area);

			Patch chords = new Patch();
			// Chords are added as (y, x start, x end). The three on row 5 meet end to end, 0–1,
			// 2–3 and 4–6, and come out as one chord, so two chords remain, on rows 2 and 5.
			chords.AddChord(5, 4, 6);
			chords.AddChord(5, 0, 1);
			chords.AddChord(5, 2, 3);
			chords.AddChord(2, 0, 0);
			Assert.Equal(new[] { 2, 5 }, chords.YValues.ToArray());
			Assert.Equal(2, chords.ChordCount);
			chords.Merge(rectangle);
			// Merging adds the rectangle's rows 0 to 2.
			Assert.Equal(new[] { 0, 1, 2, 5 }, chords.YValues.ToArray());
			int xMin, xMax, yMin, yMax;
			chords.GetXYLimits(out xMin, out xMax, out yMin, out yMax);
			// The x limit of 6 comes from row 5's chord and the y limit of 5 from that row.
			Assert.Equal(new[] { 0, 6, 0, 5 }, new[] { xMin, xMax, yMin, yMax });
		}

		[Fact]
		public void ParentOfAMergedBlobIsWhereItsParentWasMerged()
		{
			Blobs holes = new Blobs();
			BlobPointer background = new BlobPointer(holes);
			BlobPointer parent = new BlobPointer(background), other = new BlobPointer(background);
			BlobPointer child = new BlobPointer(parent), sibling = new BlobPointer(parent);
			BlobPointer.Merge(sibling, child);
			BlobPointer.Merge(other, parent);
			// Parent is merged into other, so the child's parent blob resolves to other's blob.
			Assert.Same(other.Blob, child.ParentBlob);
		}

		[Fact]
		public void LineSequencerDeliversEachRunOnce()
		{
			Patch patch = new Patch();
			patch.AddChord(1, 2, 4);
			patch.AddChord(1, 7, 8);
			foreach (int y in new[] { 0, 1 })
				foreach (bool invert in new[] { false, true })
				{
					PatchLineSequencer sequencer = new PatchLineSequencer(patch, y, 10, invert);
					List<int> runs = new List<int>();
					int xStart = 0, xEnd = 0;
					// The cap of 20 values ends the loop, so a sequencer that never stops
					// returning true fails the assertion instead of hanging.
					while (runs.Count < 20 && sequencer.NextChord(ref xStart, ref xEnd))
						runs.AddRange(new[] { xStart, xEnd });
					// In a width of 10, row 0 has no runs, so inverted it gives a single run 0–9.
					// Row 1 has runs 2–4 and 7–8, which invert to 0–1, 5–6 and 9–9.
					int[] expected = y == 0 ? (invert ? new[] { 0, 9 } : new int[0]) : invert ? new[] { 0, 1, 5, 6, 9, 9 } : new[] { 2, 4, 7, 8 };
					Assert.Equal(expected, runs);
				}
		}
	}
}
