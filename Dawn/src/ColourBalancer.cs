/*
 * Runs a floating dialog that applies a per-band shift and stretch to a three-band image and hands
 * the result to a Frame for storage and display. Slider, spin-box and Automatic checkbox events
 * all flow into SetColourBalance. It rebalances the changed bands from unbalancedImage into
 * balancedImage, records the new settings in balanceInfo and refreshes the frame's display.
 * Automatic mode derives the settings from the frame's per-band pixel minimum and maximum instead.
 * Image work is gated by live, which only SetImageData turns on, so SetImageData or Show must run
 * before any balancing. balanceInfo and the automatic flag round-trip through ReadXml and
 * WriteXml.
 */
namespace Dawn
{
    using Altevan.ImageObjects;
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using Point = System.Drawing.Point;

    /// <summary>
    /// Colour-balance dialog that keeps a shift and stretch per red, green and blue band. Sliders
    /// and spin boxes mirror each other. changeSuppressed stops one side's ValueChanged from
    /// feeding back into the other.
    /// </summary>
    public class ColourBalancer : Form, IXmlSerializable
    {
        /// <summary>
        /// Output image. It is null before the first SetImageData and replaced by a fresh copy of
        /// the source on each call; a balance pass overwrites only the bands it recomputes.
        /// </summary>
        private Altevan.ImageObjects.Image balancedImage;
        private bool _automatic;
        private bool changeSuppressed;
        /// <summary>
        /// Public gate for all image work. It stays false until SetImageData, and OnSpinMouseDown
        /// forces it false while a spin button is held.
        /// </summary>
        public bool live;
        /// <summary>
        /// Factor between scale slider positions and stretch in both directions: GetSliderValues
        /// divides by it, and OnSpinChanged and SetControlValues multiply by it.
        /// </summary>
        private const double scaleScale = 1000.0;
        /// <summary>
        /// Source pixels for every balance pass. It is created once and refilled by Copy, so
        /// repeated adjustments start from the original pixels rather than compounding.
        /// </summary>
        private Altevan.ImageObjects.Image unbalancedImage = new Altevan.ImageObjects.Image();
        /// <summary>
        /// Supplies pixelStats and scaleInfo and receives stored and displayed images. It stays
        /// null until SetImageData.
        /// </summary>
        private Frame frame;
        /// <summary>
        /// Settings last applied. BalanceImage diffs candidate settings against it and WriteXml
        /// saves it. It is public, so a direct write leaves the controls stale until
        /// SetControlValues runs.
        /// </summary>
        public BalanceInfo balanceInfo = new BalanceInfo();
        private IContainer components;
        private TrackBar offsetSliderRed;
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private TrackBar scaleSliderRed;
        private TrackBar offsetSliderBlue;
        private TrackBar offsetSliderGreen;
        private TrackBar scaleSliderBlue;
        private TrackBar scaleSliderGreen;
        private Button closeButton;
        private CheckBox automaticButton;
        private NumericUpDown offsetSpinRed;
        private NumericUpDown offsetSpinBlue;
        private NumericUpDown offsetSpinGreen;
        private NumericUpDown scaleSpinBlue;
        private NumericUpDown scaleSpinGreen;
        private NumericUpDown scaleSpinRed;

        public ColourBalancer()
        {
            this.InitializeComponent();
            // Clicking a group box or the form background re-applies whatever the spin boxes hold.
            this.groupBox1.Click += new EventHandler(this.groupBox_Click);
            this.groupBox2.Click += new EventHandler(this.groupBox_Click);
            base.TopMost = true;
            // Suppression keeps the initial control writes from running handlers. live stays false
            // until SetImageData, so no handler touches the still-null frame.
            this.changeSuppressed = true;
            // The setter checks the box and disables all twelve value controls, so the dialog
            // opens in automatic mode.
            this.automatic = true;
            this.SetControlValues(this.balanceInfo);
            this.changeSuppressed = false;
        }

        public void AutoBalance()
        {
            // Needs frame, so SetImageData must have run first; both callers in this class invoke
            // it only while live.
            PixelStats pixelStats = this.frame.pixelStats;
            double[] ranges = new double[3];
            for (int i = 0; i < 3; i++)
            {
                // Span of each band in the frame's statistics; a min of 1000 and a max of 21000
                // give 20000.
                ranges[i] = pixelStats.monoPixelStats[i].pixelMax - pixelStats.monoPixelStats[i].pixelMin;
            }
            BalanceInfo balanceInfo = new BalanceInfo();
            for (int j = 0; j < 3; j++)
            {
                // A band of one value has nothing to stretch, so it keeps the default stretch of 1.
                balanceInfo.monoBalanceInfo[j].stretch = ranges[j] > 0 ? (float)(65535.0 / ranges[j]) : 1.0;
                // Shift cancels the band minimum, rounded to a multiple of 5 like the offset
                // sliders. A minimum of 1234 gives -1235.
                balanceInfo.monoBalanceInfo[j].shift = Math.Round(-pixelStats.monoPixelStats[j].pixelMin / 5.0) * 5.0;
            }

            // Divides every stretch by the largest one, so the widest-range band gets 1.0. Ranges
            // 20000, 40000 and 10000 give 6.5535, 3.27675 and 1.638375, which become 0.5, 0.25 and
            // 1.0.
            double largestStretch = balanceInfo.monoBalanceInfo[0].stretch;
            for (int l = 1; l < 3; l++)
            {
                largestStretch = Math.Max(largestStretch, balanceInfo.monoBalanceInfo[l].stretch);
            }
            for (int k = 0; k < 3; k++)
            {
                balanceInfo.monoBalanceInfo[k].stretch /= largestStretch;
            }
            // SetColourBalance stores the new settings, so SetControlValues must come after it to
            // show them.
            this.SetColourBalance(balanceInfo, true);
            // After normalising, every stretch lies in (0, 1], so stretch times 1000 fits the
            // scale sliders' 0..1000 and the rounded value fits the spins' 0..1.
            this.SetControlValues(this.balanceInfo);
            this.frame.StoreRawImage(this.balancedImage);
        }

        /// <summary>
        /// Public entry that reapplies the balance to the current image. It does nothing until
        /// live.
        /// </summary>
        public void BalanceImage()
        {
            if (this.live)
            {
                if (this.automatic)
                {
                    this.AutoBalance();
                }
                else
                {
                    // The stored settings are compared with themselves here, so no band counts as
                    // changed. Passing true is what makes every band recompute.
                    this.BalanceImage(this.balanceInfo, true);
                }
            }
        }

        private void BalanceImage(BalanceInfo balanceInfo)
        {
            if (this.live)
            {
                this.BalanceImage(balanceInfo, false);
            }
        }

        /// <summary>
        /// Rebuilds balancedImage band by band from unbalancedImage and then stores it in the
        /// frame. The diff against this.balanceInfo picks which bands are redone, unless
        /// balanceAllBands forces all three.
        /// </summary>
        private void BalanceImage(BalanceInfo balanceInfo, bool balanceAllBands)
        {
            for (int i = 0; i < 3; i++)
            {
                // A band counts as changed only against the stored settings. This is why
                // SetColourBalance must call this before it replaces this.balanceInfo. Unchanged
                // bands keep their earlier balanced pixels.
                bool bandChanged = (balanceInfo.monoBalanceInfo[i].shift != this.balanceInfo.monoBalanceInfo[i].shift) || (balanceInfo.monoBalanceInfo[i].stretch != this.balanceInfo.monoBalanceInfo[i].stretch);
                if (balanceAllBands || bandChanged)
                {
                    // The band index is the last coordinate of the point. A cuboid one deep in
                    // that dimension limits both images to band i, so the multiply and add touch
                    // only that band.
                    Altevan.ImageObjects.Point point = new Altevan.ImageObjects.Point(0f, 0f, 0f, 0f, Convert.ToSingle(i));
                    this.unbalancedImage.SetROICuboid(point, 0, 0, 0, 0, 1);
                    this.balancedImage.SetROICuboid(point, 0, 0, 0, 0, 1);
                    this.balancedImage.Multiply(this.unbalancedImage, (float)balanceInfo.monoBalanceInfo[i].stretch);
                    // Each output pixel is stretch*(v - min) + min + shift, so scaling pivots on
                    // the band minimum before shifting. With min 1000, stretch 0.5 and shift
                    // -1000, v = 1000 becomes 500 + (-1000) + 500 = 0.
                    double offset = balanceInfo.monoBalanceInfo[i].shift + (this.frame.pixelStats.monoPixelStats[i].pixelMin * (1.0 - balanceInfo.monoBalanceInfo[i].stretch));
                    this.balancedImage.Add((float)offset, 0f, 65535f);
                }
            }
            // Clears the band selection so later whole-image operations are not limited to the
            // last band.
            this.unbalancedImage.SetROINone();
            this.balancedImage.SetROINone();
            // Stores on every call, including one where no band was recomputed.
            this.frame.StoreRawImage(this.balancedImage);
        }

        private void ColourBalancer_MouseClick(object sender, MouseEventArgs e)
        {
            this.OnSpinChanged(null, null);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Offsets are rounded to a multiple of 5. Scale slider positions 0..1000 map to stretch
        /// 0..1.0, so the default 100 gives 0.1.
        /// </summary>
        private BalanceInfo GetSliderValues()
        {
            BalanceInfo info = new BalanceInfo();
            // Integer positions divided by 5 never land on .5, so the default rounding mode never
            // matters. A position of 1233 gives 246.6, rounded to 247, so the shift is 1235.
            info.monoBalanceInfo[0].shift = Math.Round(Convert.ToDouble(this.offsetSliderRed.Value) / 5.0) * 5.0;
            info.monoBalanceInfo[1].shift = Math.Round(Convert.ToDouble(this.offsetSliderGreen.Value) / 5.0) * 5.0;
            info.monoBalanceInfo[2].shift = Math.Round(Convert.ToDouble(this.offsetSliderBlue.Value) / 5.0) * 5.0;
            // Stretch keeps the slider's full 1/1000 resolution, so position 125 gives 0.125.
            info.monoBalanceInfo[0].stretch = this.scaleSliderRed.Value / scaleScale;
            info.monoBalanceInfo[1].stretch = this.scaleSliderGreen.Value / scaleScale;
            info.monoBalanceInfo[2].stretch = this.scaleSliderBlue.Value / scaleScale;
            // Reading the values also copies the checkbox into automatic, whose setter re-enables
            // or disables every control.
            this.automatic = this.automaticButton.Checked;
            return info;
        }

        /// <summary>
        /// Offset spins hold whole numbers and get no multiple-of-5 rounding. A typed 1233 is
        /// applied as 1233, where a slider drag could only reach 1235.
        /// </summary>
        private BalanceInfo GetSpinValues()
        {
            BalanceInfo info = new BalanceInfo();
            info.monoBalanceInfo[0].shift = Convert.ToDouble(this.offsetSpinRed.Value);
            info.monoBalanceInfo[1].shift = Convert.ToDouble(this.offsetSpinGreen.Value);
            info.monoBalanceInfo[2].shift = Convert.ToDouble(this.offsetSpinBlue.Value);
            info.monoBalanceInfo[0].stretch = Convert.ToDouble(this.scaleSpinRed.Value);
            info.monoBalanceInfo[1].stretch = Convert.ToDouble(this.scaleSpinGreen.Value);
            info.monoBalanceInfo[2].stretch = Convert.ToDouble(this.scaleSpinBlue.Value);
            this.automatic = this.automaticButton.Checked;
            return info;
        }

        /// <summary>
        /// Returns null, as IXmlSerializable allows; the XML layout is defined only by ReadXml and
        /// WriteXml.
        /// </summary>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        private void groupBox_Click(object sender, EventArgs e)
        {
            this.OnSpinChanged(null, null);
        }

        /// <summary>
        /// Builds and wires the controls. Each slider raises OnSliderChanged on every value change
        /// and OnOffsetSliderMouseUp on release. Each spin raises OnSpinChanged plus the press and
        /// release handlers, and the checkbox raises OnToggleAutomatic. Offset sliders and spins
        /// both span -65535 to 65535. Scale spins run from 0 to 1 in 0.01 steps, and scale sliders
        /// run from 0 to 1000, starting at 100. Either side can therefore mirror the other without
        /// leaving its range.
        /// </summary>
        private void InitializeComponent()
        {
            this.offsetSliderRed = new TrackBar();
            this.groupBox1 = new GroupBox();
            this.offsetSpinBlue = new NumericUpDown();
            this.offsetSpinGreen = new NumericUpDown();
            this.offsetSpinRed = new NumericUpDown();
            this.offsetSliderBlue = new TrackBar();
            this.offsetSliderGreen = new TrackBar();
            this.groupBox2 = new GroupBox();
            this.scaleSpinBlue = new NumericUpDown();
            this.scaleSpinGreen = new NumericUpDown();
            this.scaleSpinRed = new NumericUpDown();
            this.scaleSliderBlue = new TrackBar();
            this.scaleSliderGreen = new TrackBar();
            this.scaleSliderRed = new TrackBar();
            this.closeButton = new Button();
            this.automaticButton = new CheckBox();
            ((ISupportInitialize)this.offsetSliderRed).BeginInit();
            this.groupBox1.SuspendLayout();
            ((ISupportInitialize)this.offsetSpinBlue).BeginInit();
            ((ISupportInitialize)this.offsetSpinGreen).BeginInit();
            ((ISupportInitialize)this.offsetSpinRed).BeginInit();
            ((ISupportInitialize)this.offsetSliderBlue).BeginInit();
            ((ISupportInitialize)this.offsetSliderGreen).BeginInit();
            this.groupBox2.SuspendLayout();
            ((ISupportInitialize)this.scaleSpinBlue).BeginInit();
            ((ISupportInitialize)this.scaleSpinGreen).BeginInit();
            ((ISupportInitialize)this.scaleSpinRed).BeginInit();
            ((ISupportInitialize)this.scaleSliderBlue).BeginInit();
            ((ISupportInitialize)this.scaleSliderGreen).BeginInit();
            ((ISupportInitialize)this.scaleSliderRed).BeginInit();
            base.SuspendLayout();
            this.offsetSliderRed.BackColor = Color.Red;
            this.offsetSliderRed.Location = new Point(6, 0x13);
            this.offsetSliderRed.Maximum = 0xffff;
            this.offsetSliderRed.Minimum = -65535;
            this.offsetSliderRed.Name = "offsetSliderRed";
            this.offsetSliderRed.Size = new Size(260, 0x2d);
            this.offsetSliderRed.TabIndex = 0;
            this.offsetSliderRed.TickStyle = TickStyle.None;
            this.offsetSliderRed.ValueChanged += new EventHandler(this.OnSliderChanged);
            this.offsetSliderRed.MouseUp += new MouseEventHandler(this.OnOffsetSliderMouseUp);
            this.groupBox1.Controls.Add(this.offsetSpinBlue);
            this.groupBox1.Controls.Add(this.offsetSpinGreen);
            this.groupBox1.Controls.Add(this.offsetSpinRed);
            this.groupBox1.Controls.Add(this.offsetSliderBlue);
            this.groupBox1.Controls.Add(this.offsetSliderGreen);
            this.groupBox1.Controls.Add(this.offsetSliderRed);
            this.groupBox1.Location = new Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(0x10f, 0xb5);
            this.groupBox1.TabIndex = 6;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Offset";
            this.offsetSpinBlue.Location = new Point(0xd0, 0x92);
            this.offsetSpinBlue.Maximum = new decimal(new int[] { 0xffff, 0, 0, 0 });
            this.offsetSpinBlue.Minimum = new decimal(new int[] { 0xffff, 0, 0, -2147483648 });
            this.offsetSpinBlue.Name = "offsetSpinBlue";
            this.offsetSpinBlue.Size = new Size(0x3a, 20);
            this.offsetSpinBlue.TabIndex = 13;
            this.offsetSpinBlue.ValueChanged += new EventHandler(this.OnSpinChanged);
            this.offsetSpinBlue.MouseDown += new MouseEventHandler(this.OnSpinMouseDown);
            this.offsetSpinBlue.MouseUp += new MouseEventHandler(this.OnSpinMouseUp);
            this.offsetSpinGreen.Location = new Point(0xd0, 0x5f);
            this.offsetSpinGreen.Maximum = new decimal(new int[] { 0xffff, 0, 0, 0 });
            this.offsetSpinGreen.Minimum = new decimal(new int[] { 0xffff, 0, 0, -2147483648 });
            this.offsetSpinGreen.Name = "offsetSpinGreen";
            this.offsetSpinGreen.Size = new Size(0x3a, 20);
            this.offsetSpinGreen.TabIndex = 12;
            this.offsetSpinGreen.ValueChanged += new EventHandler(this.OnSpinChanged);
            this.offsetSpinGreen.MouseDown += new MouseEventHandler(this.OnSpinMouseDown);
            this.offsetSpinGreen.MouseUp += new MouseEventHandler(this.OnSpinMouseUp);
            this.offsetSpinRed.Location = new Point(0xd0, 0x2c);
            this.offsetSpinRed.Maximum = new decimal(new int[] { 0xffff, 0, 0, 0 });
            this.offsetSpinRed.Minimum = new decimal(new int[] { 0xffff, 0, 0, -2147483648 });
            this.offsetSpinRed.Name = "offsetSpinRed";
            this.offsetSpinRed.Size = new Size(0x3a, 20);
            this.offsetSpinRed.TabIndex = 11;
            this.offsetSpinRed.ValueChanged += new EventHandler(this.OnSpinChanged);
            this.offsetSpinRed.MouseDown += new MouseEventHandler(this.OnSpinMouseDown);
            this.offsetSpinRed.MouseUp += new MouseEventHandler(this.OnSpinMouseUp);
            this.offsetSliderBlue.BackColor = Color.Blue;
            this.offsetSliderBlue.Location = new Point(6, 0x79);
            this.offsetSliderBlue.Maximum = 0xffff;
            this.offsetSliderBlue.Minimum = -65535;
            this.offsetSliderBlue.Name = "offsetSliderBlue";
            this.offsetSliderBlue.Size = new Size(260, 0x2d);
            this.offsetSliderBlue.TabIndex = 2;
            this.offsetSliderBlue.TickStyle = TickStyle.None;
            this.offsetSliderBlue.ValueChanged += new EventHandler(this.OnSliderChanged);
            this.offsetSliderBlue.MouseUp += new MouseEventHandler(this.OnOffsetSliderMouseUp);
            this.offsetSliderGreen.BackColor = Color.FromArgb(0, 0xc0, 0);
            this.offsetSliderGreen.Location = new Point(6, 70);
            this.offsetSliderGreen.Maximum = 0xffff;
            this.offsetSliderGreen.Minimum = -65535;
            this.offsetSliderGreen.Name = "offsetSliderGreen";
            this.offsetSliderGreen.Size = new Size(260, 0x2d);
            this.offsetSliderGreen.TabIndex = 1;
            this.offsetSliderGreen.TickStyle = TickStyle.None;
            this.offsetSliderGreen.ValueChanged += new EventHandler(this.OnSliderChanged);
            this.offsetSliderGreen.MouseUp += new MouseEventHandler(this.OnOffsetSliderMouseUp);
            this.groupBox2.Controls.Add(this.scaleSpinBlue);
            this.groupBox2.Controls.Add(this.scaleSpinGreen);
            this.groupBox2.Controls.Add(this.scaleSpinRed);
            this.groupBox2.Controls.Add(this.scaleSliderBlue);
            this.groupBox2.Controls.Add(this.scaleSliderGreen);
            this.groupBox2.Controls.Add(this.scaleSliderRed);
            this.groupBox2.Location = new Point(12, 0xd4);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(0x10f, 0xb5);
            this.groupBox2.TabIndex = 7;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Scale";
            this.scaleSpinBlue.DecimalPlaces = 2;
            this.scaleSpinBlue.Increment = new decimal(new int[] { 1, 0, 0, 0x20000 });
            this.scaleSpinBlue.Location = new Point(0xd0, 0x90);
            this.scaleSpinBlue.Maximum = new decimal(new int[] { 1, 0, 0, 0 });
            this.scaleSpinBlue.Name = "scaleSpinBlue";
            this.scaleSpinBlue.Size = new Size(0x3a, 20);
            this.scaleSpinBlue.TabIndex = 11;
            this.scaleSpinBlue.ValueChanged += new EventHandler(this.OnSpinChanged);
            this.scaleSpinBlue.MouseDown += new MouseEventHandler(this.OnSpinMouseDown);
            this.scaleSpinBlue.MouseUp += new MouseEventHandler(this.OnSpinMouseUp);
            this.scaleSpinGreen.DecimalPlaces = 2;
            this.scaleSpinGreen.Increment = new decimal(new int[] { 1, 0, 0, 0x20000 });
            this.scaleSpinGreen.Location = new Point(0xd0, 0x5d);
            this.scaleSpinGreen.Maximum = new decimal(new int[] { 1, 0, 0, 0 });
            this.scaleSpinGreen.Name = "scaleSpinGreen";
            this.scaleSpinGreen.Size = new Size(0x3a, 20);
            this.scaleSpinGreen.TabIndex = 10;
            this.scaleSpinGreen.ValueChanged += new EventHandler(this.OnSpinChanged);
            this.scaleSpinGreen.MouseDown += new MouseEventHandler(this.OnSpinMouseDown);
            this.scaleSpinGreen.MouseUp += new MouseEventHandler(this.OnSpinMouseUp);
            this.scaleSpinRed.DecimalPlaces = 2;
            this.scaleSpinRed.Increment = new decimal(new int[] { 1, 0, 0, 0x20000 });
            this.scaleSpinRed.Location = new Point(0xd0, 0x2c);
            this.scaleSpinRed.Maximum = new decimal(new int[] { 1, 0, 0, 0 });
            this.scaleSpinRed.Name = "scaleSpinRed";
            this.scaleSpinRed.Size = new Size(0x3a, 20);
            this.scaleSpinRed.TabIndex = 3;
            this.scaleSpinRed.ValueChanged += new EventHandler(this.OnSpinChanged);
            this.scaleSpinRed.MouseDown += new MouseEventHandler(this.OnSpinMouseDown);
            this.scaleSpinRed.MouseUp += new MouseEventHandler(this.OnSpinMouseUp);
            this.scaleSliderBlue.BackColor = Color.Blue;
            this.scaleSliderBlue.Location = new Point(6, 0x77);
            this.scaleSliderBlue.Maximum = 0x3e8;
            this.scaleSliderBlue.Name = "scaleSliderBlue";
            this.scaleSliderBlue.Size = new Size(260, 0x2d);
            this.scaleSliderBlue.TabIndex = 2;
            this.scaleSliderBlue.TickStyle = TickStyle.None;
            this.scaleSliderBlue.Value = 100;
            this.scaleSliderBlue.ValueChanged += new EventHandler(this.OnSliderChanged);
            this.scaleSliderBlue.MouseUp += new MouseEventHandler(this.OnOffsetSliderMouseUp);
            this.scaleSliderGreen.BackColor = Color.FromArgb(0, 0xc0, 0);
            this.scaleSliderGreen.Location = new Point(6, 0x44);
            this.scaleSliderGreen.Maximum = 0x3e8;
            this.scaleSliderGreen.Name = "scaleSliderGreen";
            this.scaleSliderGreen.Size = new Size(260, 0x2d);
            this.scaleSliderGreen.TabIndex = 1;
            this.scaleSliderGreen.TickStyle = TickStyle.None;
            this.scaleSliderGreen.Value = 100;
            this.scaleSliderGreen.ValueChanged += new EventHandler(this.OnSliderChanged);
            this.scaleSliderGreen.MouseUp += new MouseEventHandler(this.OnOffsetSliderMouseUp);
            this.scaleSliderRed.BackColor = Color.Red;
            this.scaleSliderRed.Location = new Point(6, 0x13);
            this.scaleSliderRed.Maximum = 0x3e8;
            this.scaleSliderRed.Name = "scaleSliderRed";
            this.scaleSliderRed.Size = new Size(260, 0x2d);
            this.scaleSliderRed.TabIndex = 0;
            this.scaleSliderRed.TickStyle = TickStyle.None;
            this.scaleSliderRed.Value = 100;
            this.scaleSliderRed.ValueChanged += new EventHandler(this.OnSliderChanged);
            this.scaleSliderRed.MouseUp += new MouseEventHandler(this.OnOffsetSliderMouseUp);
            this.closeButton.DialogResult = DialogResult.Cancel;
            this.closeButton.Location = new Point(0xd0, 0x194);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new Size(0x4b, 0x17);
            this.closeButton.TabIndex = 8;
            this.closeButton.Text = "Close";
            this.closeButton.UseVisualStyleBackColor = true;
            this.closeButton.Click += new EventHandler(this.OnClickCloseButton);
            this.automaticButton.AutoSize = true;
            this.automaticButton.Location = new Point(0x11, 0x198);
            this.automaticButton.Name = "automaticButton";
            this.automaticButton.Size = new Size(0x49, 0x11);
            this.automaticButton.TabIndex = 9;
            this.automaticButton.Text = "Automatic";
            this.automaticButton.UseVisualStyleBackColor = true;
            this.automaticButton.CheckedChanged += new EventHandler(this.OnToggleAutomatic);
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(0x126, 0x1b5);
            base.ControlBox = false;
            base.Controls.Add(this.automaticButton);
            base.Controls.Add(this.closeButton);
            base.Controls.Add(this.groupBox2);
            base.Controls.Add(this.groupBox1);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.Name = "ColourBalancer";
            this.Text = "Colour balance";
            base.MouseClick += new MouseEventHandler(this.ColourBalancer_MouseClick);
            ((ISupportInitialize)this.offsetSliderRed).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((ISupportInitialize)this.offsetSpinBlue).EndInit();
            ((ISupportInitialize)this.offsetSpinGreen).EndInit();
            ((ISupportInitialize)this.offsetSpinRed).EndInit();
            ((ISupportInitialize)this.offsetSliderBlue).EndInit();
            ((ISupportInitialize)this.offsetSliderGreen).EndInit();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            ((ISupportInitialize)this.scaleSpinBlue).EndInit();
            ((ISupportInitialize)this.scaleSpinGreen).EndInit();
            ((ISupportInitialize)this.scaleSpinRed).EndInit();
            ((ISupportInitialize)this.scaleSliderBlue).EndInit();
            ((ISupportInitialize)this.scaleSliderGreen).EndInit();
            ((ISupportInitialize)this.scaleSliderRed).EndInit();
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        /// <summary>
        /// Hides rather than closes, so the instance and its settings stay available for the next
        /// Show.
        /// </summary>
        private void OnClickCloseButton(object sender, EventArgs e)
        {
            this.Hide();
        }

        /// <summary>
        /// Also wired to the scale sliders. It stores the image and backs up the workflow once the
        /// drag ends, not on every value change.
        /// </summary>
        private void OnOffsetSliderMouseUp(object sender, MouseEventArgs e)
        {
            if (this.live)
            {
                // Comparing the stored settings with themselves finds no changed band, so no
                // pixels are recomputed. The call only clears the band selections and stores
                // balancedImage.
                this.BalanceImage(this.balanceInfo, false);
                this.frame.StoreRawImage(this.balancedImage);
            }
            // Runs even when nothing is live, so releasing any slider backs up the workflow.
            GlobalProperties.topLevelForm.flowDisplay.BackupWorkflow();
        }

        /// <summary>
        /// Not gated on live. With no image it still syncs the spins and records the settings,
        /// because SetColourBalance skips only its image steps.
        /// </summary>
        private void OnSliderChanged(object sender, EventArgs e)
        {
            if (!this.changeSuppressed)
            {
                BalanceInfo sliderValues = this.GetSliderValues();
                // Raised before SetSpinValues so that the spins' ValueChanged events return at
                // once instead of echoing back into the sliders.
                this.changeSuppressed = true;
                this.SetSpinValues(sliderValues);
                // Passing false lets BalanceImage redo only the band this slider altered.
                this.SetColourBalance(sliderValues, false);
                this.changeSuppressed = false;
            }
        }

        private void OnSpinChanged(object sender, EventArgs e)
        {
            // Spin changes are ignored until live; after that, the sliders and the stored settings
            // follow the spins.
            if (this.live && !this.changeSuppressed)
            {
                // Set first so the slider writes below skip OnSliderChanged, which would round the
                // spin offsets back to multiples of 5.
                this.changeSuppressed = true;
                BalanceInfo spinValues = this.GetSpinValues();
                this.offsetSliderRed.Value = (int)spinValues.monoBalanceInfo[0].shift;
                this.offsetSliderGreen.Value = (int)spinValues.monoBalanceInfo[1].shift;
                this.offsetSliderBlue.Value = (int)spinValues.monoBalanceInfo[2].shift;
                // A spin stretch of 0.25 moves the slider to 250. The spin range of 0..1 keeps the
                // result inside 0..1000.
                this.scaleSliderRed.Value = (int)(spinValues.monoBalanceInfo[0].stretch * scaleScale);
                this.scaleSliderGreen.Value = (int)(spinValues.monoBalanceInfo[1].stretch * scaleScale);
                this.scaleSliderBlue.Value = (int)(spinValues.monoBalanceInfo[2].stretch * scaleScale);
                this.SetColourBalance(spinValues, false);
                this.changeSuppressed = false;
            }
        }

        /// <summary>
        /// Applies the current values, then turns live off so the spin's ValueChanged events do
        /// nothing while the button is held. The release handler applies the result once.
        /// </summary>
        private void OnSpinMouseDown(object sender, MouseEventArgs e)
        {
            this.OnSpinChanged(null, null);
            this.live = false;
        }

        private void OnSpinMouseUp(object sender, MouseEventArgs e)
        {
            // Restoring live before the call lets OnSpinChanged pass its guard, so the value the
            // held button stepped to is applied in a single pass.
            this.live = true;
            this.OnSpinChanged(null, null);
        }

        /// <summary>
        /// Flips the flag instead of reading the checkbox, so the flag and checkbox must stay in
        /// step. SetControlInteraction writes the checkbox under suppression to avoid re-entering
        /// here.
        /// </summary>
        private void OnToggleAutomatic(object sender, EventArgs e)
        {
            if (!this.changeSuppressed)
            {
                this.automatic = !this.automatic;
                // With no image, only the flag and the control enabling change; the next
                // BalanceImage call picks up the mode.
                if (this.live)
                {
                    if (this.automatic)
                    {
                        // Replaces the manual settings and the control values with ones derived
                        // from the pixel statistics.
                        this.AutoBalance();
                    }
                    else
                    {
                        // Leaving automatic mode re-applies the current slider positions.
                        this.OnSliderChanged(null, null);
                    }
                    this.SetControlInteraction();
                }
                // Backed up whether or not an image is live.
                GlobalProperties.topLevelForm.flowDisplay.BackupWorkflow();
            }
        }

        /// <summary>
        /// Expects colourBalance with an automatic attribute, then red, green and blue, each
        /// holding shift then stretch in that order. _automatic is set directly, and the controls
        /// are refreshed at the end. The image is not rebalanced here.
        /// </summary>
        public void ReadXml(XmlReader xmlReader)
        {
            // Convert.ToBoolean returns false for a missing attribute, so such a file loads in
            // manual mode.
            this._automatic = Convert.ToBoolean(xmlReader.GetAttribute("automatic"));
            xmlReader.ReadStartElement("colourBalance");
            string[] bandNames = new string[] { "red", "green", "blue" };
            for (int i = 0; i < 3; i++)
            {
                xmlReader.ReadStartElement(bandNames[i]);
                this.balanceInfo.monoBalanceInfo[i].shift = Convert.ToDouble(xmlReader.ReadElementString("shift"));
                this.balanceInfo.monoBalanceInfo[i].stretch = Convert.ToDouble(xmlReader.ReadElementString("stretch"));
                xmlReader.ReadEndElement();
            }
            xmlReader.ReadEndElement();
            // Stored shifts must lie within ±65535 and stretches within 0..1, or the slider and
            // spin writes made here throw.
            this.SetControlValues(this.balanceInfo);
            // Needed because _automatic was written directly, skipping the setter that syncs the
            // checkbox and the enabling.
            this.SetControlInteraction();
        }

        /// <summary>
        /// Shared sink for the sliders, the spins and AutoBalance. With live false it only records
        /// the settings.
        /// </summary>
        private void SetColourBalance(BalanceInfo balanceInfo, bool balanceAllBands)
        {
            // Balancing runs before the assignment below because BalanceImage compares the new
            // settings with the old ones.
            if (this.live)
            {
                this.BalanceImage(balanceInfo, balanceAllBands);
            }
            this.balanceInfo = balanceInfo;
            if (this.live)
            {
                Altevan.ImageObjects.Image image = new Altevan.ImageObjects.Image();
                // The display gets a copy scaled by 0.25. balancedImage itself is left unscaled.
                image.Multiply(this.balancedImage, 0.25f);
                // The quarter-scaled copy is remapped with the frame's scaleInfo, and both copies
                // become the frame's displayed images.
                Altevan.ImageObjects.Image remappedImage = Dawn.ScaleControl.RemapNondisplayedImage(image, this.frame.scaleInfo);
                this.frame.UpdateDisplayedImages(image, remappedImage);
            }
        }

        /// <summary>
        /// Restores the caller's suppression state rather than clearing it, so nested calls from
        /// suppressed handlers stay suppressed.
        /// </summary>
        private void SetControlInteraction()
        {
            bool changeSuppressed = this.changeSuppressed;
            this.changeSuppressed = true;
            this.automaticButton.Checked = this._automatic;
            // In automatic mode all twelve value controls are disabled; in manual mode all of them
            // are enabled.
            this.offsetSliderRed.Enabled = !this._automatic;
            this.offsetSliderGreen.Enabled = !this._automatic;
            this.offsetSliderBlue.Enabled = !this._automatic;
            this.scaleSliderRed.Enabled = !this._automatic;
            this.scaleSliderGreen.Enabled = !this._automatic;
            this.scaleSliderBlue.Enabled = !this._automatic;
            this.offsetSpinRed.Enabled = !this._automatic;
            this.offsetSpinGreen.Enabled = !this._automatic;
            this.offsetSpinBlue.Enabled = !this._automatic;
            this.scaleSpinRed.Enabled = !this._automatic;
            this.scaleSpinGreen.Enabled = !this._automatic;
            this.scaleSpinBlue.Enabled = !this._automatic;
            this.changeSuppressed = changeSuppressed;
        }

        /// <summary>
        /// Restores the caller's suppression state rather than clearing it, so nested calls from
        /// suppressed handlers stay suppressed.
        /// </summary>
        private void SetControlValues(BalanceInfo balanceInfo)
        {
            bool changeSuppressed = this.changeSuppressed;
            this.changeSuppressed = true;
            // Casts truncate toward zero, so a fractional shift read from XML, such as 12.7, puts
            // the slider at 12.
            this.offsetSliderRed.Value = (int)balanceInfo.monoBalanceInfo[0].shift;
            this.offsetSliderGreen.Value = (int)balanceInfo.monoBalanceInfo[1].shift;
            this.offsetSliderBlue.Value = (int)balanceInfo.monoBalanceInfo[2].shift;
            // A stretch of 0.5 puts the slider at 500.
            this.scaleSliderRed.Value = (int)(balanceInfo.monoBalanceInfo[0].stretch * scaleScale);
            this.scaleSliderGreen.Value = (int)(balanceInfo.monoBalanceInfo[1].stretch * scaleScale);
            this.scaleSliderBlue.Value = (int)(balanceInfo.monoBalanceInfo[2].stretch * scaleScale);
            // The spins are written under the same suppression, so neither side's handler runs.
            this.SetSpinValues(balanceInfo);
            this.changeSuppressed = changeSuppressed;
        }

        /// <summary>
        /// Both images start as copies of the source, and balancing always reads from the
        /// unbalanced one. Setting live here enables every image path.
        /// </summary>
        public void SetImageData(Altevan.ImageObjects.Image image, Frame frame)
        {
            // Copied in place into the single source image, while balancedImage below becomes a
            // new object on each call.
            this.unbalancedImage.Copy(image);
            this.frame = frame;
            this.balancedImage = new Altevan.ImageObjects.Image();
            this.balancedImage.Copy(image);
            // A slider maximum of 1000 caps stretch at 1.0, matching the spin maximum of 1.
            this.scaleSliderRed.Maximum = 0x3e8;
            this.scaleSliderGreen.Maximum = 0x3e8;
            this.scaleSliderBlue.Maximum = 0x3e8;
            this.live = true;
        }

        /// <summary>
        /// Sets Value, not Text: on Mono a spin box's Value does not follow a Text set from code.
        /// Scales are rounded to the two places the boxes show, as a typed value would be.
        /// </summary>
        private void SetSpinValues(BalanceInfo balanceInfo)
        {
            // Shifts pass through unrounded and must stay within the spins' ±65535.
            this.offsetSpinRed.Value = (decimal)balanceInfo.monoBalanceInfo[0].shift;
            this.offsetSpinGreen.Value = (decimal)balanceInfo.monoBalanceInfo[1].shift;
            this.offsetSpinBlue.Value = (decimal)balanceInfo.monoBalanceInfo[2].shift;
            // A slider stretch of 0.125 shows as 0.13 here, while the balance still applies 0.125.
            this.scaleSpinRed.Value = Math.Round((decimal)balanceInfo.monoBalanceInfo[0].stretch, 2, MidpointRounding.AwayFromZero);
            this.scaleSpinGreen.Value = Math.Round((decimal)balanceInfo.monoBalanceInfo[1].stretch, 2, MidpointRounding.AwayFromZero);
            this.scaleSpinBlue.Value = Math.Round((decimal)balanceInfo.monoBalanceInfo[2].stretch, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Shows the form without balancing. balancedImage stays an unmodified copy of the source
        /// until BalanceImage or a control change runs.
        /// </summary>
        public void Show(Altevan.ImageObjects.Image image, Frame frame)
        {
            this.SetImageData(image, frame);
            base.Show();
        }

        /// <summary>
        /// Writes the same layout ReadXml expects, so element names and their order must change
        /// together.
        /// </summary>
        public void WriteXml(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("colourBalance");
            // bool.ToString gives True or False, which ReadXml's Convert.ToBoolean accepts.
            xmlWriter.WriteAttributeString("automatic", this.automatic.ToString());
            string[] bandNames = new string[] { "red", "green", "blue" };
            for (int i = 0; i < 3; i++)
            {
                xmlWriter.WriteStartElement(bandNames[i]);
                // Numbers are written with the current culture, and ReadXml parses them the same
                // way. A file therefore reads back unchanged only under a culture with the same
                // decimal separator.
                xmlWriter.WriteElementString("shift", this.balanceInfo.monoBalanceInfo[i].shift.ToString());
                xmlWriter.WriteElementString("stretch", this.balanceInfo.monoBalanceInfo[i].stretch.ToString());
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Setting the property always resyncs the checkbox and the control enabling. ReadXml
        /// writes the backing field and then calls SetControlInteraction itself.
        /// </summary>
        public bool automatic
        {
            get
            {
                return this._automatic;
            }
            set
            {
                this._automatic = value;
                this.SetControlInteraction();
            }
        }
    }
}
