/*
 * Shows a sharpened preview of a data node's image and lets the user tune two unsharp-mask
 * parameters before confirming. Two sliders from 0 to 100 map to a filter width of 0–50 and a
 * scale factor of 0–20. Each change runs Filter.DoUnsharpMask on the raw image of the first
 * visible tab, remaps the result with that tab's range and log factor, and displays it. While a
 * slider is held, only the visible region is refiltered; on release the whole image is redone.
 * Holding the unfiltered button shows the remapped raw image instead.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using Altevan.ImageObjects;

namespace Dawn
{
    public class UnsharpPreview : Form 
    {        
        private ImageDisplay imageDisplay;
        private global::System.ComponentModel.IContainer components;
        private SplitContainer splitContainer1;
        private TD.SandDock.SandDockManager sandDockManager1;
        private Button okayButton;
        private TrackBar filterWidthTrackbar;
        private TrackBar scaleFactorTrackbar;
        private System.Windows.Forms.Label label1;
        private Button showUnfilteredImageButton;
        /// <summary>
        /// Non-null only between a trackbar mouse down and mouse up, and its presence is what puts
        /// OnScrollTrackbar into visible-region mode. Both trackbars share it.
        /// </summary>
        Altevan.ImageObjects.Image rawSubImage;
        private System.Windows.Forms.Label label2;
        private Button cancelButton;
        private System.Windows.Forms.Label scaleFactorLabel;
        private System.Windows.Forms.Label filterWidthLabel;

        /// <summary>
        /// Read back from slider positions, so rounding can change them from the constructor
        /// arguments: a width of 18.3 becomes position round(36.6) = 37, which reads back as 18.5.
        /// </summary>
        public float filterWidth { get; private set;}
        public float scaleFactor { get; private set;}

        /// <summary>
        /// Slider positions are set here, but the fields and labels are filled only when Activated
        /// first fires. A value outside 0–50 (width) or 0–20 (scale) makes the TrackBar throw.
        /// </summary>
        public UnsharpPreview(DataNode parentNode, float filterWidth, float scaleFactor) {
            InitializeComponent();
            
            // Set slider positions
            filterWidthTrackbar.Value = (int) Math.Round((float) filterWidthTrackbar.Maximum * filterWidth / 50);
            scaleFactorTrackbar.Value = (int) Math.Round((float) scaleFactorTrackbar.Maximum * scaleFactor / 20);
            
            // Must come after InitializeComponent, which creates sandDockManager1.
            imageDisplay = new ImageDisplay(this, sandDockManager1, parentNode);
            imageDisplay.previewMode = true;
        }

        /// <summary>
        /// Inverse of the constructor mapping: position 37 gives a width of 18.5 and a scale of
        /// 7.4.
        /// </summary>
        private void UpdateParameters() {
          filterWidth = 50 * (float) filterWidthTrackbar.Value / filterWidthTrackbar.Maximum;
          filterWidthLabel.Text = String.Format("{0,4:F1}", filterWidth);
          scaleFactor = 20 * (float) scaleFactorTrackbar.Value / scaleFactorTrackbar.Maximum;
          scaleFactorLabel.Text = String.Format("{0,4:F1}", scaleFactor);
        }

        /// <summary>
        /// The filter output is remapped with the tab's range and log factor so it displays like
        /// the unfiltered view. The caller owns the returned image.
        /// </summary>
        Altevan.ImageObjects.Image ApplyUnsharpMask(Altevan.ImageObjects.Image inputImage) {
          Altevan.ImageObjects.Image unsharpImage = Filter.DoUnsharpMask(inputImage, filterWidth, scaleFactor);
          Altevan.ImageObjects.Image unsharpRemappedImage = Dawn.ScaleControl.RemapUnrangedImage(unsharpImage,
              GetVisibleTab().rangeMin, GetVisibleTab().rangeMax,
              GetVisibleTab().logFactor);
          // Only the remapped image leaves this method, so the intermediate filter output is
          // released here.
          unsharpImage.Dispose();
          return unsharpRemappedImage;
        }

        void OnScrollTrackbar(object sender, EventArgs e) {
          UpdateParameters();
          // While the mouse holds a slider, filters only the visible part, using the sub-image
          // captured on mouse down, so each drag step starts from unfiltered pixels. A key moves
          // the slider without mouse down or up, so the whole image is filtered at once.
          if (rawSubImage != null) UpdateVisibleSubImage(); else UpdateWholeImage();
        }

        /// <summary>
        /// Uses the first visible tab and assumes at least one exists.
        /// </summary>
        ImageDisplayTab GetVisibleTab() {
          return imageDisplay.GetVisibleTabs()[0];
        }

        void OnMouseDownTrackbar(object sender, MouseEventArgs e) {
          // Taken before any Scroll event of the drag, so later steps reuse this unfiltered
          // region.
          rawSubImage = GetVisibleTab().GetVisibleSubImage();
        }

        void UpdateWholeImage() {
          // Always starts from the raw image, so repeated updates never sharpen twice.
          Altevan.ImageObjects.Image rawImage = GetVisibleTab().GetRawImage();
          Altevan.ImageObjects.Image unsharpImage = ApplyUnsharpMask(rawImage);
          GetVisibleTab().SetImage(unsharpImage);
          unsharpImage.Dispose();
        }

        void UpdateVisibleSubImage() {
          Altevan.ImageObjects.Image unsharpImage = ApplyUnsharpMask(rawSubImage);
          GetVisibleTab().SetVisibleSubImage(unsharpImage);
          unsharpImage.Dispose();
        }

        void OnMouseUpTrackbar(object sender, MouseEventArgs e) {
          // Cleared before the full update, so a later key-driven scroll filters the whole image
          // and not a stale region.
          rawSubImage = null;
          UpdateWholeImage();
        }

        /// <summary>
        /// Bypasses the filter and uses the same remapping, so the only visible difference while
        /// the button is pressed is the sharpening.
        /// </summary>
        void OnMouseDownShowUnfilteredImageButton(object sender, MouseEventArgs e) {
          Altevan.ImageObjects.Image rawImage = GetVisibleTab().GetRawImage();
          Altevan.ImageObjects.Image unfilteredRemappedImage = Dawn.ScaleControl.RemapUnrangedImage(rawImage,
              GetVisibleTab().rangeMin, GetVisibleTab().rangeMax,
              GetVisibleTab().logFactor);
          GetVisibleTab().SetImage(unfilteredRemappedImage);
          unfilteredRemappedImage.Dispose();
        }

        void OnMouseUpShowUnfilteredImageButton(object sender, MouseEventArgs e) {
          // Restores the filtered view using the current filterWidth and scaleFactor.
          UpdateWholeImage();
        }

        /// <summary>
        /// Runs on every activation, so regaining focus recomputes the whole image.
        /// </summary>
        private void UnsharpPreviewActivated(object sender, EventArgs e) {
          // Must run first, because the filter reads the fields this sets. Those fields are still
          // zero before the first activation.
          UpdateParameters();
          UpdateWholeImage();
        }
        
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        
        #region Windows Form Designer generated code
        
        /// <summary>
        /// Both trackbars have a Maximum of 100, which the 50 and 20 scalings depend on, and they
        /// share the same scroll, mouse-down and mouse-up handlers. OK and Cancel only set
        /// DialogResult, which closes the form when it is shown modally.
        /// </summary>
        private void InitializeComponent() {
          this.splitContainer1 = new System.Windows.Forms.SplitContainer();
          this.scaleFactorLabel = new System.Windows.Forms.Label();
          this.filterWidthLabel = new System.Windows.Forms.Label();
          this.cancelButton = new System.Windows.Forms.Button();
          this.label2 = new System.Windows.Forms.Label();
          this.label1 = new System.Windows.Forms.Label();
          this.showUnfilteredImageButton = new System.Windows.Forms.Button();
          this.filterWidthTrackbar = new System.Windows.Forms.TrackBar();
          this.scaleFactorTrackbar = new System.Windows.Forms.TrackBar();
          this.okayButton = new System.Windows.Forms.Button();
          this.sandDockManager1 = new TD.SandDock.SandDockManager();
          this.splitContainer1.Panel2.SuspendLayout();
          this.splitContainer1.SuspendLayout();
          ((System.ComponentModel.ISupportInitialize)(this.filterWidthTrackbar)).BeginInit();
          ((System.ComponentModel.ISupportInitialize)(this.scaleFactorTrackbar)).BeginInit();
          this.SuspendLayout();
          // 
          // splitContainer1
          // 
          this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
          this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
          this.splitContainer1.IsSplitterFixed = true;
          this.splitContainer1.Location = new System.Drawing.Point(0, 0);
          this.splitContainer1.Name = "splitContainer1";
          this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
          // 
          // splitContainer1.Panel2
          // 
          this.splitContainer1.Panel2.Controls.Add(this.scaleFactorLabel);
          this.splitContainer1.Panel2.Controls.Add(this.filterWidthLabel);
          this.splitContainer1.Panel2.Controls.Add(this.cancelButton);
          this.splitContainer1.Panel2.Controls.Add(this.label2);
          this.splitContainer1.Panel2.Controls.Add(this.label1);
          this.splitContainer1.Panel2.Controls.Add(this.showUnfilteredImageButton);
          this.splitContainer1.Panel2.Controls.Add(this.filterWidthTrackbar);
          this.splitContainer1.Panel2.Controls.Add(this.scaleFactorTrackbar);
          this.splitContainer1.Panel2.Controls.Add(this.okayButton);
          this.splitContainer1.Size = new System.Drawing.Size(434, 627);
          this.splitContainer1.SplitterDistance = 509;
          this.splitContainer1.TabIndex = 1;
          // 
          // scaleFactorLabel
          // 
          this.scaleFactorLabel.AutoSize = true;
          this.scaleFactorLabel.Location = new System.Drawing.Point(206, 80);
          this.scaleFactorLabel.Name = "scaleFactorLabel";
          this.scaleFactorLabel.Size = new System.Drawing.Size(19, 13);
          this.scaleFactorLabel.TabIndex = 8;
          this.scaleFactorLabel.Text = "    ";
          // 
          // filterWidthLabel
          // 
          this.filterWidthLabel.AutoSize = true;
          this.filterWidthLabel.Location = new System.Drawing.Point(206, 29);
          this.filterWidthLabel.Name = "filterWidthLabel";
          this.filterWidthLabel.Size = new System.Drawing.Size(19, 13);
          this.filterWidthLabel.TabIndex = 7;
          this.filterWidthLabel.Text = "    ";
          // 
          // cancelButton
          // 
          this.cancelButton.Anchor = ((AnchorStyles) ((AnchorStyles.Top | AnchorStyles.Right)));
          this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
          this.cancelButton.Location = new System.Drawing.Point(266, 75);
          this.cancelButton.Name = "cancelButton";
          this.cancelButton.Size = new System.Drawing.Size(75, 23);
          this.cancelButton.TabIndex = 6;
          this.cancelButton.Text = "Cancel";
          this.cancelButton.UseVisualStyleBackColor = true;
          // 
          // label2
          // 
          this.label2.AutoSize = true;
          this.label2.Location = new System.Drawing.Point(18, 80);
          this.label2.Name = "label2";
          this.label2.Size = new System.Drawing.Size(64, 13);
          this.label2.TabIndex = 5;
          this.label2.Text = "Scale factor";
          // 
          // label1
          // 
          this.label1.AutoSize = true;
          this.label1.Location = new System.Drawing.Point(18, 29);
          this.label1.Name = "label1";
          this.label1.Size = new System.Drawing.Size(57, 13);
          this.label1.TabIndex = 4;
          this.label1.Text = "Filter width";
          // 
          // showUnfilteredImageButton
          // 
          this.showUnfilteredImageButton.Anchor = ((AnchorStyles) ((AnchorStyles.Top | AnchorStyles.Right)));
          this.showUnfilteredImageButton.Location = new System.Drawing.Point(266, 24);
          this.showUnfilteredImageButton.Name = "showUnfilteredImageButton";
          this.showUnfilteredImageButton.Size = new System.Drawing.Size(156, 23);
          this.showUnfilteredImageButton.TabIndex = 3;
          this.showUnfilteredImageButton.Text = "Show Unfiltered Image";
          this.showUnfilteredImageButton.UseVisualStyleBackColor = true;
          this.showUnfilteredImageButton.MouseDown += new System.Windows.Forms.MouseEventHandler(this.OnMouseDownShowUnfilteredImageButton);
          this.showUnfilteredImageButton.MouseUp += new System.Windows.Forms.MouseEventHandler(this.OnMouseUpShowUnfilteredImageButton);
          // 
          // filterWidthTrackbar
          // 
          this.filterWidthTrackbar.Location = new System.Drawing.Point(78, 25);
          this.filterWidthTrackbar.Maximum = 100;
          this.filterWidthTrackbar.Name = "filterWidthTrackbar";
          this.filterWidthTrackbar.Size = new System.Drawing.Size(123, 45);
          this.filterWidthTrackbar.TabIndex = 2;
          this.filterWidthTrackbar.TickFrequency = 10;
          this.filterWidthTrackbar.Scroll += new System.EventHandler(this.OnScrollTrackbar);
          this.filterWidthTrackbar.MouseDown += new System.Windows.Forms.MouseEventHandler(this.OnMouseDownTrackbar);
          this.filterWidthTrackbar.MouseUp += new System.Windows.Forms.MouseEventHandler(this.OnMouseUpTrackbar);
          // 
          // scaleFactorTrackbar
          // 
          this.scaleFactorTrackbar.Location = new System.Drawing.Point(78, 65);
          this.scaleFactorTrackbar.Maximum = 100;
          this.scaleFactorTrackbar.Name = "scaleFactorTrackbar";
          this.scaleFactorTrackbar.Size = new System.Drawing.Size(123, 45);
          this.scaleFactorTrackbar.TabIndex = 1;
          this.scaleFactorTrackbar.TickFrequency = 10;
          this.scaleFactorTrackbar.TickStyle = System.Windows.Forms.TickStyle.TopLeft;
          this.scaleFactorTrackbar.Scroll += new System.EventHandler(this.OnScrollTrackbar);
          this.scaleFactorTrackbar.MouseDown += new System.Windows.Forms.MouseEventHandler(this.OnMouseDownTrackbar);
          this.scaleFactorTrackbar.MouseUp += new System.Windows.Forms.MouseEventHandler(this.OnMouseUpTrackbar);
          // 
          // okayButton
          // 
          this.okayButton.Anchor = ((AnchorStyles) ((AnchorStyles.Top | AnchorStyles.Right)));
          this.okayButton.DialogResult = System.Windows.Forms.DialogResult.OK;
          this.okayButton.Location = new System.Drawing.Point(347, 75);
          this.okayButton.Name = "okayButton";
          this.okayButton.Size = new System.Drawing.Size(75, 23);
          this.okayButton.TabIndex = 0;
          this.okayButton.Text = "OK";
          this.okayButton.UseVisualStyleBackColor = true;
          // 
          // sandDockManager1
          // 
          this.sandDockManager1.DockSystemContainer = this.splitContainer1.Panel1;
          this.sandDockManager1.OwnerForm = this;
          // 
          // UnsharpPreview
          // 
          this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
          this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
          this.ClientSize = new System.Drawing.Size(434, 627);
          this.Controls.Add(this.splitContainer1);
          this.MinimumSize = new System.Drawing.Size(450, 630);
          this.Name = "UnsharpPreview";
          this.Text = "UnsharpPreview";
          this.Activated += new System.EventHandler(this.UnsharpPreviewActivated);
          this.splitContainer1.Panel2.ResumeLayout(false);
          this.splitContainer1.Panel2.PerformLayout();
          this.splitContainer1.ResumeLayout(false);
          ((System.ComponentModel.ISupportInitialize)(this.filterWidthTrackbar)).EndInit();
          ((System.ComponentModel.ISupportInitialize)(this.scaleFactorTrackbar)).EndInit();
          this.ResumeLayout(false);
        }
        
        #endregion
    }
}
