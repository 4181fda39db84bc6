/*
 * Aligns a group of image frames to a reference frame by translation only, as one node in a
 * processing flow. The Align node holds the tuning settings, shows them in an advanced right-click
 * menu, and reruns Process whenever one changes. Process copies those settings into a new Aligner
 * and hands it the input and output frame lists. The Aligner first removes each image's
 * background, then thresholds what is left into blobs and keeps blobs of typical area as match
 * points. It then votes on the offset that best maps the reference points onto each frame's
 * points. Each output frame carries one marker at the image centre less its shift, and the
 * reference frame comes first in the output list.
 */
namespace Dawn
{
	using System;
	using System.IO;

	using System.Windows.Forms;
	using System.Xml.Serialization;
	using System.Collections.Generic;
	using System.Text.RegularExpressions;
	using System.Linq;

	using ZedGraph;

	using Altevan.ImageObjects;

	/// <summary>
	/// The nested Aligner's constructor reads this node's private settings fields directly, so a
	/// new setting takes effect only once it is copied there too.
	/// </summary>
	public class Align: ActionNode, IXmlSerializable
	{
		/// <summary>
		/// The node declares one input slot, named in inputNodeNames.
		/// </summary>
		public Align(string label): base(label, Properties.Resources.ARed, 1)
		{
			inputNodeNames	= new string[] {"Input files"};
		}
		/// <summary>
		/// Copies only the name from the given node, so the new node's tuning fields start at their
		/// declared defaults.
		/// </summary>
		public Align(Node   node   ): this(node.Name) {}
		public Align(): this("Align") {}

		/// <summary>
		/// Clone goes through Align(Node), so the copy keeps this node's name but not its tuning
		/// values or diagnostic flags.
		/// </summary>
		public override Node Clone()
		{
			return new Align(this);
		}
    
		// Run the Align process
		public override void Process(bool replaceFrameList)
		{
			// The display is refreshed here, before the alignment runs on this same thread, and
			// again at the end once the output is set.
			Invalidate();
			GlobalProperties.topLevelForm.flowDisplay.Refresh();

			DataNode   inputNode  = GetInputNode() as DataNode;
			DataNode   outputNode = OutputNode as DataNode;
      // Old output errors are cleared first, so any message shown afterwards belongs to this run;
      // this also happens when the early return below is taken.
      outputNode.ClearErrorMessages();

			// With no input node or no frames there is nothing to align, so the output's frame
			// list is left as it was and nothing propagates downstream.
			if (inputNode == null || inputNode.frameList.Empty())
			{
				return;
			}

      // The wait cursor is set only after the early return, and is reset to the default near the
      // end of the method.
      GlobalProperties.topLevelForm.Cursor = Cursors.WaitCursor;

			ExcludeIncompatibleFrames(inputNode);
			FrameList  input  = inputNode.frameList;
			FrameList  output = new FrameList(outputNode);
            output.Clear();

			// Without a marked reference, the first frame is used and marked; DoAlign repeats the
			// same defaulting, so both agree on which frame is the reference.
			Frame referenceFrame = (input.referenceFrame == null ? input[0] : input.referenceFrame);
			if (input.referenceFrame == null)
			{
				referenceFrame.SetAsReferenceFrame(false);
				inputNode.ShowErrorMessage("The reference image has defaulted to the first image in the group");
			}

            // The Aligner takes a copy of this node's current settings, so changes made during the
            // run do not affect it.
            Aligner aligner = new Aligner(this);
			// Passing true means frames that fail are kept in the output but marked excluded,
			// instead of being kept with a centred marker.
			if (!aligner.DoAlign(input, output, true))
			{
				outputNode.ShowErrorMessage("Not all frames aligned successfully");
			}

			outputNode.frameList.SetData(output);
			// DoAlign always adds the reference frame's copy first, so index 0 of the output is
			// the reference.
			outputNode.frameList.referenceFrame = outputNode.frameList[0];

			GlobalProperties.topLevelForm.Cursor = Cursors.Default;
			GlobalProperties.topLevelForm.flowDisplay.Refresh();

			// Downstream nodes rerun only after the output list is in place.
			PropagateProcess(replaceFrameList);
		}

        public override ContextMenu RightClickMenu()
		{
			// Advanced items are added only when advanced options are on; each label shows the
			// current value, and each handler reruns Process after a change.
			ContextMenu cm = base.RightClickMenu();
			if (GlobalProperties.ShowAdvancedOptions)
			{
				cm.MenuItems.Add(new MenuItem("-"));

				MenuItem filterWidthItem = new MenuItem(String.Format("Filter width ({0})...", filterWidth));
				cm.MenuItems.Add(filterWidthItem);
				filterWidthItem.Click += new EventHandler(OnChangeFilterWidth);

				MenuItem blobExtractionThresholdItem = new MenuItem(String.Format("Blob extraction threshold ({0})...", blobExtractionThreshold));
				cm.MenuItems.Add(blobExtractionThresholdItem);
				blobExtractionThresholdItem.Click += new EventHandler(OnChangeBlobExtractionThreshold);

				MenuItem blobAreaSelectionThresholdItem = new MenuItem(String.Format("Blob area selection threshold ({0})...", blobAreaSelectionThreshold));
				cm.MenuItems.Add(blobAreaSelectionThresholdItem);
				blobAreaSelectionThresholdItem.Click += new EventHandler(OnChangeBlobAreaSelectionThreshold);

				MenuItem maximumMatchPointsItem = new MenuItem(String.Format("Maximum number of correlation match points ({0})...", maximumMatchPoints));
				cm.MenuItems.Add(maximumMatchPointsItem);
				maximumMatchPointsItem.Click += new EventHandler(OnChangeMaximumMatchPoints);

				MenuItem searchRadiusItem = new MenuItem(String.Format("Correlation search radius ({0} image extents)...", searchRadiusInImageExtents));
				cm.MenuItems.Add(searchRadiusItem);
				searchRadiusItem.Click += new EventHandler(OnChangeSearchRadius);

				MenuItem matchRadiusItem = new MenuItem(String.Format("Match tolerance ({0} blob radii)...", matchRadiusInBlobRadii));
				cm.MenuItems.Add(matchRadiusItem);
				matchRadiusItem.Click += new EventHandler(OnChangeMatchRadius);

				MenuItem quickBackgroundRemovalItem = new MenuItem("Use quick background removal");
				quickBackgroundRemovalItem.Checked = useQuickBackgroundRemoval;
				cm.MenuItems.Add(quickBackgroundRemovalItem);
				quickBackgroundRemovalItem.Click += new EventHandler(OnToggleSelectQuickBackgroundRemoval);

				// Brief failure details is greyed out while brief success is on, and brief success
				// is greyed out while verbose is on; the toggle handlers keep the flags nested, so
				// verbose implies success details and success details imply failure details.
				MenuItem briefFailureDetailsItem = new MenuItem("Show brief failure details");
				cm.MenuItems.Add(briefFailureDetailsItem);
				briefFailureDetailsItem.Checked = showBriefFailureDetails;
				briefFailureDetailsItem.Enabled = !showBriefSuccessDetails;
				briefFailureDetailsItem.Click += new EventHandler(OnToggleShowBriefFailureDetails);

				MenuItem briefSuccessDetailsItem = new MenuItem("Show brief success details");
				cm.MenuItems.Add(briefSuccessDetailsItem);
				briefSuccessDetailsItem.Checked = showBriefSuccessDetails;
				briefSuccessDetailsItem.Enabled = !showVerboseDiagnostics;
				briefSuccessDetailsItem.Click += new EventHandler(OnToggleShowBriefSuccessDetails);

				MenuItem verboseDiagnosticsItem = new MenuItem("Show verbose diagnostics");
				cm.MenuItems.Add(verboseDiagnosticsItem);
				verboseDiagnosticsItem.Checked = showVerboseDiagnostics;
				verboseDiagnosticsItem.Click += new EventHandler(OnToggleShowVerboseDiagnostics);

				MenuItem saveBlobListDetailsItem = new MenuItem("Save blob list details to disk");
				cm.MenuItems.Add(saveBlobListDetailsItem);
				saveBlobListDetailsItem.Checked = saveBlobListDetailsToDisk;
				saveBlobListDetailsItem.Click += new EventHandler(OnToggleSaveBlobListDetailsToDisk);

				MenuItem runTestCasesItem = new MenuItem("Run test cases");
				cm.MenuItems.Add(runTestCasesItem);
			}
			return cm;
		}

		/// <summary>
		/// Each numeric handler follows the same pattern: show a dialog seeded with the current
		/// value, then parse the reply with the current culture. A parse failure or an out-of-range
		/// value shows a message and leaves the setting unchanged.
		/// </summary>
		private void OnChangeFilterWidth(Object sender, EventArgs e)
		{
			float x;
			Dialog d = new Dialog("Align", "Filter width (between -1.0 and +1.0)", filterWidth.ToString());
			d.ShowDialog();
			try
			{
				x = Convert.ToSingle(d.Value);
				// The bound is exclusive: 0.99 and -0.5 are accepted, while 1.0 and -1.0 are
				// rejected.
				if (Math.Abs(x) >= 1) throw new ArgumentOutOfRangeException();
			}
			catch
			{
				MessageBox.Show("Illegal value: please specify a number between -1.0 and +1.0 (exclusive)");
				return;
			}
			// Only a valid value reaches here, and the whole alignment then reruns with it.
			filterWidth = x;
			Process(false);
		}

		private void OnChangeBlobExtractionThreshold(Object sender, EventArgs e)
		{
			float x;
			Dialog d = new Dialog("Align", "Blob extraction threshold", blobExtractionThreshold.ToString());
			d.ShowDialog();
			try
			{
				// Any value that parses is accepted here, including zero or a negative number.
				x = Convert.ToSingle(d.Value);
			}
			catch
			{
				MessageBox.Show("Illegal value");
				return;
			}
			blobExtractionThreshold = x;
			Process(false);
		}

		private void OnChangeBlobAreaSelectionThreshold(Object sender, EventArgs e)
		{
			float x;
			Dialog d = new Dialog("Align", "Blob area selection threshold", blobAreaSelectionThreshold.ToString());
			d.ShowDialog();
			try
			{
				x = Convert.ToSingle(d.Value);
				// Zero is allowed; it narrows the selected area range to exactly the mean area.
				if (x < 0) throw new ArgumentOutOfRangeException();
			}
			catch
			{
				MessageBox.Show("Illegal value: please specify a value no less than zero");
				return;
			}
			blobAreaSelectionThreshold = x;
			Process(false);
		}

		private void OnChangeMaximumMatchPoints(Object sender, EventArgs e)
		{
			int x;
			Dialog d = new Dialog("Align", "Maximum number of match points", maximumMatchPoints.ToString());
			d.ShowDialog();
			try
			{
				x = Convert.ToInt32(d.Value);
				// A value of 1 keeps only the single point nearest the centre in each frame,
				// because FindAlignmentParameters takes this many points from the front of each
				// centre-sorted list.
				if (x < 1) throw new ArgumentOutOfRangeException();
			}
			catch
			{
				MessageBox.Show("Illegal value: please specify a value greater than zero");
				return;
			}
			maximumMatchPoints = x;
			Process(false);
		}

		private void OnChangeSearchRadius(Object sender, EventArgs e)
		{
			float x;
			Dialog d = new Dialog("Align", "Search radius (in image extents)", searchRadiusInImageExtents.ToString());
			d.ShowDialog();
			try
			{
				x = Convert.ToSingle(d.Value);
				// Both ends are inclusive, so 0 and 1 are both accepted.
				if (x < 0 || x > 1) throw new ArgumentOutOfRangeException();
			}
			catch
			{
				MessageBox.Show("Illegal value: please specify a value no less than zero and no greater than one");
				return;
			}
			searchRadiusInImageExtents = x;
			Process(false);
		}

		private void OnChangeMatchRadius(Object sender, EventArgs e)
		{
			float x;
			Dialog d = new Dialog("Align", "Match tolerance (in blob radii)", matchRadiusInBlobRadii.ToString());
			d.ShowDialog();
			try
			{
				x = Convert.ToSingle(d.Value);
				// Zero is accepted; FindAlignmentParameters compares with a strict less-than
				// against the squared radius, so a zero radius matches no point pairs.
				if (x < 0) throw new ArgumentOutOfRangeException();
			}
			catch
			{
				MessageBox.Show("Illegal value: please specify a value no less than zero");
				return;
			}
			matchRadiusInBlobRadii = x;
			Process(false);
		}

		private void OnChangeDeltaThetaLimit(Object sender, EventArgs e)
		{
			float x;
			Dialog d = new Dialog("Align", "Correlation delta theta limit", deltaThetaLimit.ToString());
			d.ShowDialog();
			try
			{
				x = Convert.ToSingle(d.Value);
				if (x < 0 || x > 360) throw new ArgumentOutOfRangeException();
			}
			catch
			{
				MessageBox.Show("Illegal value: please specify a value in the range 0.0 to 360.0");
				return;
			}
			deltaThetaLimit = x;
			Process(false);
		}

		private void OnToggleShowBriefFailureDetails(Object sender, EventArgs e)
		{
			// Flips only the failure flag; the other two flags are untouched.
			showBriefFailureDetails = !showBriefFailureDetails;
			Process(false);
		}

		private void OnToggleShowBriefSuccessDetails(Object sender, EventArgs e)
		{
			// Turning brief success on also turns failure details on, and turning it off turns
			// both off.
			showBriefSuccessDetails = !showBriefSuccessDetails;
			showBriefFailureDetails = showBriefSuccessDetails;
			Process(false);
		}

		private void OnToggleShowVerboseDiagnostics(Object sender, EventArgs e)
		{
			// Verbose sets both brief flags to its own new value, so turning it off clears all
			// three.
			showVerboseDiagnostics = !showVerboseDiagnostics;
			showBriefSuccessDetails = showVerboseDiagnostics;
			showBriefFailureDetails = showVerboseDiagnostics;
			Process(false);
		}

		private void OnToggleSaveBlobListDetailsToDisk(Object sender, EventArgs e)
		{
			// When on, DoAlign writes the reference frame's blob table and each input frame's
			// table to the desktop.
			saveBlobListDetailsToDisk = !saveBlobListDetailsToDisk;
			Process(false);
		}

		private void OnToggleSelectQuickBackgroundRemoval(Object sender, EventArgs e)
		{
			// Switches between the single smoothing filter and the slower masked background
			// estimate in ExtractBlobListFromImage.
			useQuickBackgroundRemoval = !useQuickBackgroundRemoval;
			Process(false);
		}

		/// <summary>
		/// These flags only decide which message boxes and files the Aligner produces; they do not
		/// change the computed shifts.
		/// </summary>
		private bool showBriefSuccessDetails = false;
		private bool showBriefFailureDetails = false;
		private bool showVerboseDiagnostics = false;
		private bool saveBlobListDetailsToDisk = false;

		/// <summary>
		/// These defaults match the ones in Aligner, so an Aligner built without a node behaves
		/// like a freshly created Align node.
		/// </summary>
		private float filterWidth = 0.97f;
		private float blobExtractionThreshold = 5.0f;
		private float blobAreaSelectionThreshold = 0.5f;
		private int maximumMatchPoints = 200;
		private float searchRadiusInImageExtents = 0.15f;
		private float matchRadiusInBlobRadii = 3.0f;
		private float deltaThetaLimit = 10.0f;
		private bool useQuickBackgroundRemoval = true;

		/// <summary>
		/// Does the image analysis for one alignment run. It keeps per-run state in fields (image
		/// size and the two pixel radii), so its methods depend on DoAlign setting those fields in
		/// the right order.
		/// </summary>
		public class Aligner
		{
			private bool showBriefSuccessDetails = false;
			private bool showBriefFailureDetails = false;
			private bool showVerboseDiagnostics = false;
			private bool saveBlobListDetailsToDisk = false;

			private float filterWidth = 0.97f;								// range is between -1.0 and +1.0 exclusive
			private float blobExtractionThreshold = 5.0f;					// p * stdDev over mean of image
			private float blobAreaSelectionThreshold = 0.5f;				// stdDevs from mean of blob areas for search set
			private int maximumMatchPoints = 200;							// number of match points used per attempt
			private float searchRadiusInImageExtents = 0.15f;				// circle - a fraction of root-sum-square of width and height
			private float matchRadiusInBlobRadii = 3.0f;					// standard tolerance circle
			private float deltaThetaLimit = 10.0f;							// degrees
			private bool useQuickBackgroundRemoval = true;					// less computation but less robust calculation

			/// <summary>
			/// searchRadiusInPixels is set once in DoAlign from the reference size.
			/// matchRadiusInPixels is rewritten by every ExtractMatchPointsFromBlobList call, so
			/// each frame is matched with the tolerance taken from that frame's own blobs.
			/// </summary>
			private float searchRadiusInPixels;
			private float matchRadiusInPixels;

			/// <summary>
			/// Taken from the reference frame and used for every frame: for centre sorting, for the
			/// in-image test and for marker placement.
			/// </summary>
			private Int32 xSize, ySize;

			private StreamWriter batchOutputFile;

			/// <summary>
			/// Uses the field defaults above, which match a new Align node's settings.
			/// </summary>
			public Aligner() {}

			// Takes the settings of the Align node that runs it.
			public Aligner(Align node)
			{
				showBriefSuccessDetails = node.showBriefSuccessDetails;
				showBriefFailureDetails = node.showBriefFailureDetails;
				showVerboseDiagnostics = node.showVerboseDiagnostics;
				saveBlobListDetailsToDisk = node.saveBlobListDetailsToDisk;
				filterWidth = node.filterWidth;
				blobExtractionThreshold = node.blobExtractionThreshold;
				blobAreaSelectionThreshold = node.blobAreaSelectionThreshold;
				maximumMatchPoints = node.maximumMatchPoints;
				searchRadiusInImageExtents = node.searchRadiusInImageExtents;
				matchRadiusInBlobRadii = node.matchRadiusInBlobRadii;
				deltaThetaLimit = node.deltaThetaLimit;
				useQuickBackgroundRemoval = node.useQuickBackgroundRemoval;
			}

			/// <summary>
			/// Votes on a translation between two point lists, with A as the reference points and B
			/// as the input points. Each A point in turn acts as a beacon, and each B point within
			/// the search radius of it is a candidate. A candidate scores one vote for each other A
			/// point that, moved by the beacon-to-candidate offset, stays in the image and lands
			/// within the match radius of another B point. The returned shift is reference minus
			/// input.
			/// </summary>
			private bool FindAlignmentParameters(List<Point> starsA, List<Point> starsB, out float shiftX, out float shiftY)
			{
				// Only the first maximumMatchPoints of each list are used; since DoAlign sorts
				// points by distance from the centre, these are the most central ones. Example:
				// 350 reference and 120 input points give counts of 200 and 120.
				Int32 counterA = Math.Min(starsA.Count, maximumMatchPoints);
				Int32 counterB = Math.Min(starsB.Count, maximumMatchPoints);

				// Radii are compared in squared form, which avoids a square root for each pair.
				float searchRadiusSquared = (float)Math.Pow(searchRadiusInPixels, 2);
				float matchRadiusSquared  = (float)Math.Pow(matchRadiusInPixels,  2);

				// calculate the star-to-star inter-distances
				float[,]  offsetXA = new float[counterA, counterA];
				float[,]  offsetYA = new float[counterA, counterA];
				// Entry [i, j] is the vector from point j to point i, so column j holds every
				// point's position relative to point j; both tables are full count-by-count
				// squares.
				for (Int32 i = 0; i < counterA; i++)
				{
					for (Int32 j = 0; j < counterA; j++)
					{
						offsetXA[i, j] = starsA[i].x - starsA[j].x; 
						offsetYA[i, j] = starsA[i].y - starsA[j].y; 
					}
				}

				float[,]  offsetXB = new float[counterB, counterB];
				float[,]  offsetYB = new float[counterB, counterB];
				for (Int32 i = 0; i < counterB; i++)
				{
					for (Int32 j = 0; j < counterB; j++)
					{
						offsetXB[i, j] = starsB[i].x - starsB[j].x; 
						offsetYB[i, j] = starsB[i].y - starsB[j].y; 
					}
				}

				// calculate the beacon inter-distances
				Int32 bestMatches       = -1;
				// These track the beacon with the highest vote and are used only for the failure
				// message; they start at -1, so the first beacon always replaces them.
				Int32 bestRunnerUp      = -1;
				Int32 bestWinnerIndex   = -1;
				Int32 bestRunnerUpIndex = -1;
				Int32 bestBeaconStar    = -1;
				for (Int32 starListAIndex = 0; starListAIndex < counterA; starListAIndex++)
				{
					// closestMatches holds the votes for each candidate, and the delta arrays add
					// up that candidate's beacon offset once per vote.
					Int32[]  closestMatches  = new Int32[counterB];
					float[]  deltaXMatches   = new float[counterB];
					float[]  deltaYMatches   = new float[counterB];
					for (Int32 starListBIndex = 0; starListBIndex < counterB; starListBIndex++)
					{
						closestMatches[starListBIndex] = 0;
						deltaXMatches[starListBIndex] = 0; 
						deltaYMatches[starListBIndex] = 0; 
						
						float deltaX = starsA[starListAIndex].x - starsB[starListBIndex].x;
						float deltaY = starsA[starListAIndex].y - starsB[starListBIndex].y;
						float deltaR = deltaX * deltaX + deltaY * deltaY;
						// Candidates farther than the search radius from the beacon's own position
						// get no votes, which limits the shifts tried.
						if (deltaR <= searchRadiusSquared)
						{
							for (Int32 pointAIndex = 0; pointAIndex < counterA; pointAIndex++)
							{
								if (pointAIndex != starListAIndex)
								{
									// This is where A point pointAIndex would appear in the input
									// image if the beacon matched this candidate. Points landing
									// outside the open range 0 to size-1 are skipped and cast no
									// votes.
									float shiftedX = starsA[pointAIndex].x - starsA[starListAIndex].x + starsB[starListBIndex].x;
									float shiftedY = starsA[pointAIndex].y - starsA[starListAIndex].y + starsB[starListBIndex].y;
									if (shiftedX > 0 && shiftedX < xSize - 1 && shiftedY > 0 && shiftedY < ySize - 1)
									{
										for (Int32 pointBIndex = 0; pointBIndex < counterB; pointBIndex++)
										{
											if (pointBIndex != starListBIndex)
											{
												// XX and YY compare the A point's offset from the
												// beacon with the B point's offset from the
												// candidate, and each close pair adds one vote. One
												// A point can add several votes if several B points
												// lie within the radius.
												float XX = offsetXA[pointAIndex, starListAIndex] - offsetXB[pointBIndex, starListBIndex];
												float YY = offsetYA[pointAIndex, starListAIndex] - offsetYB[pointBIndex, starListBIndex];
												float RR = XX * XX + YY * YY;
												if (RR < matchRadiusSquared)
												{
													closestMatches[starListBIndex] = closestMatches[starListBIndex] + 1;
													// deltaX is fixed for a given candidate, so this sum
													// divided by the vote count gives back deltaX
													// itself.
													deltaXMatches[starListBIndex] = deltaXMatches[starListBIndex] + deltaX;
													deltaYMatches[starListBIndex] = deltaYMatches[starListBIndex] + deltaY;
												}
											}
										} // foreach pointBIndex
									}
								}
							} // foreach pointAIndex
						}
					} // foreach beaconB

					// The winner search uses strict greater-than starting from zero, so ties go to
					// the lowest index, and if no candidate has votes winnerIndex stays at 0.
					Int32 winner      = 0;
					Int32 winnerIndex = 0;
					for (Int32 index = 0; index < counterB; index++)
					{
                        if (closestMatches[index] > winner)
						{
							winner = closestMatches[index];
							winnerIndex = index;
						}
					}
					// The runner-up is the highest count among the other candidates, and is 0 when
					// none of them has votes.
					Int32 runnerUp      = 0;
					Int32 runnerUpIndex = 0;
					for (Int32 i = 0; i < counterB; i++)
					{
						if (i != winnerIndex && closestMatches[i] > runnerUp)
						{
							runnerUp = closestMatches[i];
							runnerUpIndex = i;
						}
					}
					if (winner > bestMatches)
					{
						bestMatches       = winner;
						bestRunnerUp      = runnerUp;
						bestWinnerIndex   = winnerIndex;
						bestRunnerUpIndex = runnerUpIndex;
						bestBeaconStar    = starListAIndex;
					}

					//pixels
                    if (winner > Math.Min(counterA, counterB) / 2 && winner > runnerUp * 3)
					{
						// Reached only when the winner has more than half the smaller point count
						// (integer division) and more than three times the runner-up. Example:
						// with 200 and 120 points and a runner-up of 20, it needs over 60 votes. A
						// beacon that fails lets the next beacon try.
						shiftX = starsA[starListAIndex].x - starsB[winnerIndex].x;
						shiftY = starsA[starListAIndex].y - starsB[winnerIndex].y;

						shiftX = deltaXMatches[winnerIndex] / winner;
						shiftY = deltaYMatches[winnerIndex] / winner;

						// recalculate the shift using straightforward approach
						float meanShiftX = 0;
						float meanShiftY = 0;
						Int32 numMatches = 0;

						// Each A point is moved by the shift and paired with its nearest B point,
						// and the pair is kept only if that B point lies within the match radius.
						// The returned shift is the mean offset of the kept pairs; for example,
						// offsets (10.2, 3.1) and (9.8, 2.9) give (10.0, 3.0).
						for (Int32 pointAIndex = 0; pointAIndex < counterA; pointAIndex++)
						{
							float shiftedX = starsA[pointAIndex].x - shiftX;
							float shiftedY = starsA[pointAIndex].y - shiftY;

							float minDistance = float.MaxValue;
							Int32 nearestStarBIndex = 0;
							for (Int32 pointBIndex = 0; pointBIndex < counterB; pointBIndex++)
							{
								float xDistance = shiftedX - starsB[pointBIndex].x;
								float yDistance = shiftedY - starsB[pointBIndex].y;
								float distance = (float)Math.Sqrt(xDistance * xDistance + yDistance * yDistance);
								if (distance < minDistance)
								{
									minDistance = distance;
									nearestStarBIndex = pointBIndex;
								}
							}

							if (minDistance <= matchRadiusInPixels)
							{
								meanShiftX += starsA[pointAIndex].x - starsB[nearestStarBIndex].x;
								meanShiftY += starsA[pointAIndex].y - starsB[nearestStarBIndex].y;
								numMatches++;
							}
						}
						shiftX = meanShiftX / numMatches;
						shiftY = meanShiftY / numMatches;

						// runnerUpIndex is 0 when no other candidate had votes, so the runner-up
						// shown is then input point 0.
						if (showBriefSuccessDetails)
						{
							MessageBox.Show(String.Format("Star {0}({1},{2}) matched\nWinner: {3}({4},{5})[{6}]\nRunner-up: {7}({8},{9})[{10}]\nStar counts = {11}, {12}\nShift = ({13}, {14})", 
										                   starListAIndex, starsA[starListAIndex].x, starsA[starListAIndex].y,
										                   winnerIndex, starsB[winnerIndex].x, starsB[winnerIndex].y, winner,
										                   runnerUpIndex, starsB[runnerUpIndex].x, starsB[runnerUpIndex].y, runnerUp,
										                   counterA, counterB, 
										                   shiftX, shiftY));
						}
						return true;
					}
				}

				// With no stars in either list there is no beacon or candidate to name, only the counts.
				if (showBriefFailureDetails && (counterA == 0 || counterB == 0))
				{
					MessageBox.Show(String.Format("*** FAILED ***\nStar counts = {0}, {1}", counterA, counterB));
				}
				else if (showBriefFailureDetails)
				{
					// When both lists are non-empty the best-so-far indices are valid, because the
					// first beacon always replaced their starting -1.
					MessageBox.Show(String.Format("*** FAILED ***\nNarrowest failure: {0}({1},{2})\nBest winner: {3}({4},{5})[{6}]\nBest runner-up: {7}({8},{9})[{10}]\nStar counts = {11}, {12}" , 
							                       bestBeaconStar, starsA[bestBeaconStar].x, starsA[bestBeaconStar].y,
							                       bestWinnerIndex, starsB[bestWinnerIndex].x, starsB[bestWinnerIndex].y, bestMatches, 
							                       bestRunnerUpIndex, starsB[bestRunnerUpIndex].x, starsB[bestRunnerUpIndex].y, bestRunnerUp, 
							                       counterA, counterB));
				}

				// On failure both shifts are zero, and the caller treats the frame as unaligned.
				shiftX = shiftY = 0.0f;
				return false;
			}

			/// <summary>
			/// Orders blobs by total intensity, brightest first.
			/// </summary>
			private int CompareBlobsByIntensity(Blob blob1, Blob blob2)
			{
				if (blob1.TotalIntensity < blob2.TotalIntensity) return +1;
				if (blob1.TotalIntensity > blob2.TotalIntensity) return -1;
				return 0;
			}

			/// <summary>
			/// Orders points by squared distance from (xSize &gt;&gt; 1, ySize &gt;&gt; 1), nearest
			/// first, which needs xSize and ySize already set. Example: in a 1000 by 800 image,
			/// (510, 400) at 100 comes before (500, 420) at 400.
			/// </summary>
			private int ComparePointsByDistanceFromImageCentre(Point point1, Point point2)
			{
				double distance1Squared = Math.Pow(point1.x - (xSize >> 1), 2) + Math.Pow(point1.y - (ySize >> 1), 2);
				double distance2Squared = Math.Pow(point2.x - (xSize >> 1), 2) + Math.Pow(point2.y - (ySize >> 1), 2);
		
				if (distance1Squared > distance2Squared) return +1;
				if (distance1Squared < distance2Squared) return -1;
				return 0;
			}

            /// <summary>
            /// Builds a Boolean mask of pixels whose high-pass value (image minus a smoothed copy)
            /// lies near the typical value. The slow background path uses this mask to leave bright
            /// features out of its estimate.
            /// </summary>
            private Image CreateMask(Image image)
			{
                Image workspace1 = CreateImage(image, PixelTypes.PixelDouble);
				workspace1.RecursiveSpatialFilter(image, 0.97f);

                Image workspace2 = CreateImage(image, PixelTypes.PixelDouble);
				workspace2.Subtract(image, workspace1);

				double minY, maxY, meanY, stdDev;
				workspace2.PixelStatistics(out minY, out maxY, out meanY, out stdDev);

				// The band is half a standard deviation either side of the mean; with mean 0 and
				// spread 8, pixels from -4 to 4 are marked.
				float stdDevs = 0.5f;

				Image mask = CreateImage(image, PixelTypes.PixelBoolean);

				minY = meanY - stdDevs * stdDev; 
				maxY = meanY + stdDevs * stdDev;
				mask.SetWhereWithin(workspace2, (float)minY, (float)maxY);

				// The second pass takes its statistics only inside the first mask, so bright
				// features no longer widen the spread, and then rebuilds the mask from these
				// tighter figures.
				workspace2.SetROIFromImage(new Point(), mask);
				workspace2.PixelStatisticsWithinROI(out minY, out maxY, out meanY, out stdDev);

				minY = meanY - stdDevs * stdDev;
				maxY = meanY + stdDevs * stdDev;
				mask.SetWhereWithin(workspace2, (float)minY, (float)maxY);
				// The workspaces are disposed here; the mask is returned, and the caller disposes
				// it.
				workspace1.Dispose();
				workspace2.Dispose();

				return mask;
			}

			/// <summary>
			/// Estimates the background, subtracts it from a float copy of the image, and finds
			/// blobs in what is left that lie above mean plus blobExtractionThreshold standard
			/// deviations.
			/// </summary>
			private Blobs ExtractBlobListFromImage(Image inputImage)
			{
				Blobs blobList = new Blobs();

				using (Image inputImageFloat = CreateImage(inputImage, PixelTypes.PixelFloat))
				{
					using (Image backgroundRemoved = CreateImage(inputImage, PixelTypes.PixelFloat))
					{
						inputImageFloat.Copy(inputImage);
						if (useQuickBackgroundRemoval)
						{
							// Quick path: the image smoothed with filterWidth is taken as the
							// background estimate.
							backgroundRemoved.RecursiveSpatialFilter(inputImage, filterWidth);
						}
						else
						{
							// Slow path: the smoothed masked image divided by the smoothed mask
							// gives a local average over masked pixels only, so bright features do
							// not raise the estimate around them.
							Image mask = CreateMask(inputImage);

							Image workspace0 = CreateImage(inputImage, PixelTypes.PixelFloat);
							workspace0.Multiply(inputImage, mask);

							Image workspace1 = CreateImage(inputImage, PixelTypes.PixelFloat);
							workspace1.RecursiveSpatialFilter(workspace0, 0.97f);

							Image workspace2 = CreateImage(inputImage, PixelTypes.PixelFloat);
							workspace2.RecursiveSpatialFilter(mask, 0.97f);
                            backgroundRemoved.Divide(workspace1, workspace2);
							mask.Dispose();
							workspace0.Dispose();
							workspace1.Dispose();
							workspace2.Dispose();
						}
                        // This works in place: the buffer ends up holding the original float copy
                        // minus the estimate.
                        backgroundRemoved.Subtract(inputImageFloat, backgroundRemoved);

						double minX, maxX, meanX, stdDev;
						backgroundRemoved.PixelStatistics(out minX, out maxX, out meanX, out stdDev);
						// Example: a residual with mean 2 and spread 10, at the default of 5,
						// gives a threshold of 52.
						maxX = meanX + blobExtractionThreshold * stdDev;
						blobList.Analyse(backgroundRemoved, maxX);

                        // Blobs keep a reference to the caller's image. DoAlign disposes that
                        // image at the end of its using block, after it has sorted the blobs and
                        // written their table.
                        foreach (Blob blob in blobList) blob.IntensityImage = inputImage;
					}
				}
				return blobList;
			}

            /// <summary>
            /// Computes the population spread, dividing by the count rather than count - 1. An
            /// empty list gives NaN for both values, from 0/0. Example: 2, 4 and 6 give mean 4 and
            /// spread about 1.63.
            /// </summary>
            private static void CalculateStats(List<float> valueList, out float stdDev, out float mean)
            {
                float total = 0;
                foreach (float value in valueList)
                {
                    total += value;
                }
                mean = total / valueList.Count;

                float totalSquaredDeviation = 0;
                foreach (float value in valueList)
                {
                    totalSquaredDeviation += (float)Math.Pow(value - mean, 2);
                }
                stdDev = (float)Math.Sqrt(totalSquaredDeviation / valueList.Count);
            }

			// Extract list of (x, y) match points from blob list
			private List<Point> ExtractMatchPointsFromBlobList(Blobs blobList)
			{
                // Only blobs larger than 2.5 pixels feed the statistics, but the selection below
                // tests every blob against the resulting range.
                List<float> blobAreaList = new List<float>();
				foreach (Blob blob in blobList)
				{
					if ((float)blob.Area > 2.5f) blobAreaList.Add((float)blob.Area);
				}

				float stdDev;
				float mean;
				CalculateStats(blobAreaList, out stdDev, out mean);

				// Example: mean 20, spread 8 and threshold 0.5 give a range of 16 to 24 inclusive.
				// If the statistics are NaN, no blob passes and the list is empty.
				float minimumBlobArea = mean - stdDev * blobAreaSelectionThreshold;
				float maximumBlobArea = mean + stdDev * blobAreaSelectionThreshold;

				// This is the radius of a circle with the mean area, times matchRadiusInBlobRadii:
				// a mean area of 28.27 gives radius 3, so 9 pixels by default. The field is
				// shared, so the latest call sets the tolerance FindAlignmentParameters uses.
				matchRadiusInPixels = matchRadiusInBlobRadii * (float)Math.Sqrt(mean / Math.PI); // threshold tolerance circle for match comparisons

				if (showVerboseDiagnostics) MessageBox.Show(String.Format("minimumBlobArea = {0}, maximumBlobArea = {1}, matchRadiusInPixels = {2}", minimumBlobArea, maximumBlobArea, matchRadiusInPixels));

				List<Point> matchPoints = new List<Point>();
				foreach (Blob blob in blobList)
				{
					// Each kept blob contributes its centre of mass as a match point.
					if ((float)blob.Area >= minimumBlobArea && (float)blob.Area <= maximumBlobArea) matchPoints.Add(blob.CentreOfMass);
				}
                return matchPoints;
			}

			/// <summary>
			/// Writes one table to the desktop, creating the folder if needed and replacing any
			/// file of the same name. The table has one header row and one row per blob, in 18
			/// right-aligned, fixed-point columns of width 10.
			/// </summary>
			private void WriteBlobListPropertiesToFile(Blobs blobList, string fileName)
			{
                Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                var fileWriter = new StreamWriter(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), fileName));

				//                                                                                                                       Total     Min    Max   Mean 
				//                       RefX     RefY     XofA     YofA     XofM     YofM    xmin     xmax     ymin     ymax    Area    Circ  FeretX  FeretY    Int      Int    Int    Int
				fileWriter.WriteLine("{0,10} {1,10} {2,10} {3,10} {4,10} {5,10} {6,10} {7,10} {8,10} {9,10} {10,10} {11,10} {12,10} {13,10} {14,10} {15,10} {16,10} {17,10}",
											"Ref X", "Ref Y", "CofAreaX", "CofAreaY", "CofMassX", "CofMassY", "Min X", "Max X", "Min Y", "Max Y", "Area", "Circ", "FeretX", "FeretY", "Total Int", "Min Int", "Max Int", "Mean Int");

                foreach (Blob blob in blobList)
				{
					fileWriter.WriteLine("{0,10:F} {1,10:f} {2,10:F} {3,10:F} {4,10:F} {5,10:F} {6,10:F} {7,10:F} {8,10:F} {9,10:F} {10,10:F} {11,10:F} {12,10:F} {13,10:F} {14,10:F} {15,10:F} {16,10:F} {17,10:F}", 
											blob.ReferencePosition.x, blob.ReferencePosition.y, 
											blob.CentreOfArea.x, blob.CentreOfArea.y, blob.CentreOfMass.x, blob.CentreOfMass.y, 
											blob.MinimumX, blob.MaximumX, blob.MinimumY, blob.MaximumY, 
											blob.Area, blob.Circularity, blob.FeretX, blob.FeretY, blob.TotalIntensity, blob.MinimumIntensity, blob.MaximumIntensity, blob.MeanIntensity);
				}
                // Lines are buffered by the writer and reach the file once Close flushes it.
                fileWriter.Close();
			}

            /// <summary>
            /// Reads one known-results line holding x shift, y shift and rotation separated by
            /// whitespace. With no stream it returns zeros, so comparisons then record the raw
            /// results. A missing line, fewer than three fields or a bad number throws.
            /// </summary>
            private static bool ReadNextResults(StreamReader inputStream, out float deltaX, out float deltaY, out float deltaTheta)
			{
                if (inputStream == null) { deltaX = deltaY = deltaTheta = 0; return true; }
				string resultsLine = inputStream.ReadLine();
				// Splits the trimmed line on runs of whitespace; "  1.5   -2  0 " gives 1.5, -2
				// and 0.
				Regex regex = new Regex(@"\s+");
				string[] results = regex.Split(resultsLine.Trim());
				deltaX = float.Parse(results[0]);
				deltaY = float.Parse(results[1]);
				deltaTheta = float.Parse(results[2]);

				return true;
			}

            /// <summary>
            /// When this is non-empty, DoAlign reads or creates results.txt in this folder and
            /// writes a comparison line for each processed frame.
            /// </summary>
            private string testFolder = "";
			/// <summary>
			/// Extracts the reference points once, then for each other non-excluded input frame it
			/// extracts points, finds the shift and adds an output frame. The output holds the
			/// reference first, then the other frames in input order; excluded input frames are not
			/// copied. Returns false if any frame failed.
			/// </summary>
			public bool DoAlign(FrameList inputFrames, FrameList outputFrames, bool excludeUnalignedFrames)
			{
				Frame referenceFrame = (inputFrames.referenceFrame == null ? inputFrames[0] : inputFrames.referenceFrame);
				if (inputFrames.referenceFrame == null) referenceFrame.SetAsReferenceFrame(false); 

				// The reference size is used for every frame, including in the centre sort below.
				xSize = referenceFrame.xSize;
				ySize = referenceFrame.ySize;

				bool success = true;
				Blobs referenceBlobs;
				List<Point> referencePoints;
				using (Image referenceImage = referenceFrame.RetrieveRawImage())
				{
					referenceBlobs = ExtractBlobListFromImage(referenceImage);
                    // The reference table goes to blobList0.txt, while each input frame overwrites
                    // blobList1.txt, so after a run that file holds the last input frame's table.
                    if (saveBlobListDetailsToDisk) WriteBlobListPropertiesToFile(referenceBlobs, "blobList0.txt");
					referenceBlobs.Sort(CompareBlobsByIntensity);
					referencePoints = ExtractMatchPointsFromBlobList(referenceBlobs);
					referencePoints.Sort(ComparePointsByDistanceFromImageCentre);
				}
				// Example: a 1000 by 800 image has a diagonal of about 1280.6, so 0.15 of it is
				// about 192 pixels.
				searchRadiusInPixels = searchRadiusInImageExtents * (float)Math.Sqrt(xSize * xSize + ySize * ySize);

				// The reference's marker sits at the image centre, and aligned frames' markers are
				// placed relative to that same centre.
				outputFrames.Add(CreateOutputFrame(outputFrames, referenceFrame, xSize >> 1, ySize >> 1));
				// read in (or create) a "known results" file
				// for each point, compare the input analysis with the know and generate a statistic.

                // derive results (cf known)
                // compare with results
                StreamReader resultsPrealigned = null;
                StreamWriter resultsPrealignedOutput = null;
                StreamWriter resultsPrealignedComparison = null;

                // If results.txt opens, differences are written to batchOutputFile. If opening
                // throws, a new results.txt is created and the differences go into it instead;
                // resultsPrealigned then stays null, so the new file receives the raw shifts.
                string resultsFilename = string.Format("{0}\\results.txt", testFolder);
				if (testFolder != "") 
				{
                    try
                    {

						resultsPrealigned = new StreamReader(resultsFilename);
						resultsPrealignedComparison = batchOutputFile;
                    }
                    catch
                    {
                        resultsPrealignedOutput = new StreamWriter(resultsFilename);
                        batchOutputFile.WriteLine("No pre-existing results found: a new results file will be created");
                        resultsPrealignedComparison = resultsPrealignedOutput;
                    }
				}
                // The 64-bit index is cast back to 32 bits to index the list.
                for (Int64 objectIndex = 0; objectIndex < inputFrames.Count; objectIndex++)
				{
					Frame inputFrame = inputFrames[(Int32)objectIndex];
					// The reference is skipped because it was already added; excluded frames get
					// no output frame.
					if (!inputFrame.excluded && inputFrame != referenceFrame)
					{
						Blobs inputBlobs;
						List<Point> inputPoints;
						using (Image inputImage = inputFrame.RetrieveRawImage())
						{
							inputBlobs = ExtractBlobListFromImage(inputImage);
                            if (saveBlobListDetailsToDisk) WriteBlobListPropertiesToFile(inputBlobs, "blobList1.txt");
							inputBlobs.Sort(CompareBlobsByIntensity);
							inputPoints = ExtractMatchPointsFromBlobList(inputBlobs);
							inputPoints.Sort(ComparePointsByDistanceFromImageCentre);
						}
						float shiftInPixelsX;
						float shiftInPixelsY;
						// This stays 0 because only translation is found, so the rotation column
						// of a comparison line is minus the known rotation.
						float deltaThetaDegrees = 0;

                        // Basic assesment 
                        float readResultX; 
                        float readResultY; 
                        float readResultTheta;  

                        // A results line is read for every processed frame, aligned or not, so a
                        // known-results file needs one line per such frame, in input order.
                        ReadNextResults(resultsPrealigned, out readResultX, out readResultY, out readResultTheta);

                        // Attempt alignment
						if (FindAlignmentParameters(referencePoints, inputPoints, out shiftInPixelsX, out shiftInPixelsY)) 
						{
							if (testFolder != "") resultsPrealignedComparison.WriteLine("{0,10} {1,10} {2,10}", shiftInPixelsX - readResultX, shiftInPixelsY - readResultY, deltaThetaDegrees - readResultTheta);
				            // Example: a shift of (12.5, -4) in a 1000 by 800 image puts the
				            // marker at (487.5, 404), against (500, 400) for the reference.
				            outputFrames.Add(CreateOutputFrame(outputFrames, inputFrame, xSize / 2 - shiftInPixelsX, ySize / 2 - shiftInPixelsY));
						}
						else
						{
							if (testFolder != "") resultsPrealignedComparison.WriteLine("Alignment failed");
							success = false;
							// A failed frame is either copied without a marker and marked
							// excluded, or given a centred marker, the same as zero shift.
							if (excludeUnalignedFrames)
							{
								Frame frame = CreateOutputFrame(outputFrames, inputFrame);
								frame.Exclude(true);
								outputFrames.Add(frame);
							}
							else
							{
								outputFrames.Add(CreateOutputFrame(outputFrames, inputFrame, xSize >> 1, ySize >> 1));
							}
						}
					}
				}
                // Only the newly created results file is closed here.
                if (resultsPrealignedOutput != null) resultsPrealignedOutput.Close();

				// translate all the match points so that they are relative to the first frame
				float minPointX = xSize;
				float minPointY = ySize;
				float maxPointX = 0;
				float maxPointY = 0;
				foreach (Frame frame in outputFrames)
				{
					if (frame.imageAnnotations.Count > 0)
					{
						Point imageLocation = ((ImageMarker)frame.imageAnnotations[0]).imageLocation;
						minPointX = Math.Min(minPointX, imageLocation.x);
						minPointY = Math.Min(minPointY, imageLocation.y);
						maxPointX = Math.Max(maxPointX, imageLocation.x);
						maxPointY = Math.Max(maxPointY, imageLocation.y);
					}
				}
				foreach (Frame frame in outputFrames)
				{
					if (frame.imageAnnotations.Count > 0)
					{
						Point imageLocation = ((ImageMarker)frame.imageAnnotations[0]).imageLocation;
						Point translatedPoint;
						if (frame == outputFrames[0])
						{
							translatedPoint = new Point(minPointX, minPointY);
						}
						else
						{
							translatedPoint = new Point(imageLocation.x - minPointX, imageLocation.y - minPointY);
						}
						ImageMarker marker = new ImageMarker(translatedPoint);
					}
				}

				return success;
			}

			/// <summary>
			/// Adds a single marker to a fresh copy, so that marker is the copy's first annotation.
			/// </summary>
			private Frame CreateOutputFrame(FrameList frameList, Frame inputFrame, float markerX, float markerY)
			{
				Frame frame = CreateOutputFrame(frameList, inputFrame);
				ImageMarker marker = new ImageMarker(new Point(markerX, markerY));
				frame.imageAnnotations.Add(marker);
				return frame;
			}
			
			/// <summary>
			/// Makes a copy of the input frame with its raw image and name, bound to frameList,
			/// with annotations cleared; it does not add the copy to the list, which is left to
			/// callers.
			/// </summary>
			private Frame CreateOutputFrame(FrameList frameList, Frame inputFrame)
			{
				Frame frame = new Frame(inputFrame, frameList, inputFrame.RetrieveRawImage(), inputFrame.name);
				frame.imageAnnotations.Clear();
				return frame;
			}

			/// <summary>
			/// Adds one marker per match point. It calls ExtractMatchPointsFromBlobList, which also
			/// rewrites matchRadiusInPixels.
			/// </summary>
			private Frame CreateOutputFrame(FrameList frameList, Frame inputFrame, Blobs blobList)
			{
				Frame frame = new Frame(inputFrame, frameList, inputFrame.RetrieveRawImage(), inputFrame.name);
				frame.imageAnnotations.Clear();
				List<Point> matchPoints = ExtractMatchPointsFromBlobList(blobList);
				foreach (Point matchPoint in matchPoints)
				{
					ImageMarker marker = new ImageMarker(matchPoint);
					frame.imageAnnotations.Add(marker);
				}
				return frame;
			}

		}
	}
}
