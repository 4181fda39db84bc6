/*
 * Edits a linked chain of grabbers hanging off a GrabberConnection. m_connection.Input is the
 * head, and each grabber's Input leads one step further toward the source at the end. The dialog
 * draws the chain reversed in m_listConfig: source at the top, head at the bottom, then an "(End)"
 * row. It also adds one property tab per grabber after the fixed Configuration tab. Selecting a
 * chain row filters the available list to source or improver types, and the Add, Replace, Remove,
 * Up and Down buttons relink m_connection directly through FindGrabberAt before ChainChanged
 * redraws everything.
 */
using System;
using System.Windows.Forms;
using Altevan;
using System.ComponentModel;

namespace Altevan.ImageObjects
{
    /// <summary>
    /// Tab base for grabber settings; btnApply_Click calls ApplyChanges on every tab of this type,
    /// and the default does nothing.
    /// </summary>
    internal class GrabberTabPage : TabPage
    {
        public GrabberTabPage(string name) : base(name) {  }
        public virtual void ApplyChanges() { }
    }

    internal partial class GrabberCOMTabPage : GrabberTabPage, IPropertyPageSite
    {
        unsafe private IntPtr m_pPropertyPage;

        /// <summary>
        /// If ShowPropertyPagesFor throws, the finally block disposes the half-built page and the
        /// exception still reaches the caller.
        /// </summary>
        public GrabberCOMTabPage(string name, IOGrabberInterfaces.IIOGrabber grabber) : base (name)
        {
            bool success = false;
            try {
                ShowPropertyPagesFor(grabber);
                success = true;
            } finally {
                if (!success) Dispose();
            }
        }

        public virtual void OnStatusChange(PropPageStatus dwFlags) { }

        /// <summary>
        /// Reports the current UI culture's LCID as the locale for the hosted property page.
        /// </summary>
        public virtual void GetLocaleID(out uint pLocaleID) { 
            pLocaleID = (uint)System.Globalization.CultureInfo.CurrentUICulture.LCID;
        }

        public virtual void GetPageContainer(out object ppUnk) { ppUnk = null; }

        /// <summary>
        /// Returns a fixed nonzero code without examining msg.
        /// </summary>
        unsafe public virtual UInt32 TranslateAccelerator(Message* msg) { return 0x80004001; }
    }

    public class GrabberDialog : System.Windows.Forms.Form
    {
        /// <summary>
        /// Chain edits relink this connection at once, so closing with Cancel leaves them in place;
        /// only property-tab settings wait for Apply or OK.
        /// </summary>
        GrabberConnection m_connection;
        /// <summary>
        /// Grabber names from this catalogue serve as image keys in m_grabberIcons and as the row
        /// image keys in both lists.
        /// </summary>
        GrabbersAvailable m_grabbersAvailable;

        public GrabberDialog(GrabberConnection connection)
        {
            m_connection = connection;

            // Any exception during setup disposes the form in the finally block and then
            // propagates.
            bool success = false;

            try {
                //
                // Required for Windows Form Designer support
                //
                InitializeComponent();

                //
                // Fill the list of available grabbers and set the icons
                //
                
                m_grabbersAvailable = new GrabbersAvailable();

                // Each icon is keyed by grabber name so rows added with that name as image key
                // show it.
                foreach(string name in m_grabbersAvailable.Names) {
                    m_grabberIcons.Images.Add(name, m_grabbersAvailable[name]);
                }

                //
                // Set tooltips
                //

                m_toolTip.SetToolTip(m_btnConfigAdd, "Add selected item to configuration");
                m_toolTip.SetToolTip(m_btnConfigReplace, "Replace selected item in configuration");
                m_toolTip.SetToolTip(m_btnConfigRemove, "Remove from configuration");
                m_toolTip.SetToolTip(m_btnConfigUp, "Move selected item down in configuration");
                m_toolTip.SetToolTip(m_btnConfigDown, "Move selected item up in configuration");

                // ShowInstalled replaces the designer placeholder rows; ShowChain then selects the
                // top chain row, whose SelectedIndexChanged handler refilters the available list
                // for that row.
                ShowInstalled(GrabberType.Source);
                ShowChain();
                EnableButtons();
                success = true;

            } finally {if (!success) Dispose();}
        }

        private void DisposeComponents() {
            if(components != null) components.Dispose();
        }

        /// <summary>
        /// Closing with OK applies every property tab the same way the Apply button does; other
        /// results apply nothing.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e) {
            base.OnClosing(e);
            if(DialogResult == DialogResult.OK) this.btnApply_Click(null, null);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button m_btnOK;
		private System.Windows.Forms.Button m_btnCancel;
        private System.Windows.Forms.TabControl m_grabberTabControl;
        private System.Windows.Forms.TabPage m_tabPageConfig;
        private System.Windows.Forms.ListView m_listConfig;
        private System.Windows.Forms.ImageList m_grabberIcons;
        private System.Windows.Forms.Button m_btnConfigDown;
        private System.Windows.Forms.Button m_btnConfigUp;
        private System.Windows.Forms.Button m_btnConfigRemove;
        private System.Windows.Forms.Button m_btnConfigReplace;
        private System.Windows.Forms.Button m_btnConfigAdd;
        private System.Windows.Forms.ListView m_listAvailable;
        private ToolTip m_toolTip;
        private Button btnApply;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GrabberDialog));
            System.Windows.Forms.ListViewItem listViewItem1 = new System.Windows.Forms.ListViewItem("Item 1");
            System.Windows.Forms.ListViewItem listViewItem2 = new System.Windows.Forms.ListViewItem("Item 2");
            System.Windows.Forms.ListViewItem listViewItem3 = new System.Windows.Forms.ListViewItem("Item 1");
            System.Windows.Forms.ListViewItem listViewItem4 = new System.Windows.Forms.ListViewItem("Item 2");
            this.m_btnOK = new System.Windows.Forms.Button();
            this.m_btnCancel = new System.Windows.Forms.Button();
            this.m_grabberTabControl = new System.Windows.Forms.TabControl();
            this.m_tabPageConfig = new System.Windows.Forms.TabPage();
            this.m_btnConfigDown = new System.Windows.Forms.Button();
            this.m_btnConfigUp = new System.Windows.Forms.Button();
            this.m_btnConfigRemove = new System.Windows.Forms.Button();
            this.m_btnConfigReplace = new System.Windows.Forms.Button();
            this.m_btnConfigAdd = new System.Windows.Forms.Button();
            this.m_listAvailable = new System.Windows.Forms.ListView();
            this.m_grabberIcons = new System.Windows.Forms.ImageList(this.components);
            this.m_listConfig = new System.Windows.Forms.ListView();
            this.m_toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.btnApply = new System.Windows.Forms.Button();
            this.m_grabberTabControl.SuspendLayout();
            this.m_tabPageConfig.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_btnOK
            // 
            this.m_btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.m_btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.m_btnOK.Location = new System.Drawing.Point(12, 289);
            this.m_btnOK.Name = "m_btnOK";
            this.m_btnOK.Size = new System.Drawing.Size(103, 35);
            this.m_btnOK.TabIndex = 0;
            this.m_btnOK.Text = "OK";
            this.m_btnOK.UseVisualStyleBackColor = true;
            // 
            // m_btnCancel
            // 
            this.m_btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.m_btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.m_btnCancel.Location = new System.Drawing.Point(121, 289);
            this.m_btnCancel.Name = "m_btnCancel";
            this.m_btnCancel.Size = new System.Drawing.Size(103, 35);
            this.m_btnCancel.TabIndex = 0;
            this.m_btnCancel.Text = "Cancel";
            this.m_btnCancel.UseVisualStyleBackColor = true;
            // 
            // m_grabberTabControl
            // 
            this.m_grabberTabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_grabberTabControl.Controls.Add(this.m_tabPageConfig);
            this.m_grabberTabControl.Location = new System.Drawing.Point(12, 12);
            this.m_grabberTabControl.Name = "m_grabberTabControl";
            this.m_grabberTabControl.SelectedIndex = 0;
            this.m_grabberTabControl.Size = new System.Drawing.Size(539, 271);
            this.m_grabberTabControl.TabIndex = 1;
            // 
            // m_tabPageConfig
            // 
            this.m_tabPageConfig.Controls.Add(this.m_btnConfigDown);
            this.m_tabPageConfig.Controls.Add(this.m_btnConfigUp);
            this.m_tabPageConfig.Controls.Add(this.m_btnConfigRemove);
            this.m_tabPageConfig.Controls.Add(this.m_btnConfigReplace);
            this.m_tabPageConfig.Controls.Add(this.m_btnConfigAdd);
            this.m_tabPageConfig.Controls.Add(this.m_listAvailable);
            this.m_tabPageConfig.Controls.Add(this.m_listConfig);
            this.m_tabPageConfig.Location = new System.Drawing.Point(4, 22);
            this.m_tabPageConfig.Name = "m_tabPageConfig";
            this.m_tabPageConfig.Padding = new System.Windows.Forms.Padding(3);
            this.m_tabPageConfig.Size = new System.Drawing.Size(531, 245);
            this.m_tabPageConfig.TabIndex = 0;
            this.m_tabPageConfig.Text = "Configuration";
            this.m_tabPageConfig.UseVisualStyleBackColor = true;
            // 
            // m_btnConfigDown
            // 
            this.m_btnConfigDown.AutoSize = true;
            this.m_btnConfigDown.Image = ((System.Drawing.Image)(resources.GetObject("m_btnConfigDown.Image")));
            this.m_btnConfigDown.Location = new System.Drawing.Point(252, 150);
            this.m_btnConfigDown.Name = "m_btnConfigDown";
            this.m_btnConfigDown.Size = new System.Drawing.Size(30, 30);
            this.m_btnConfigDown.TabIndex = 1;
            this.m_btnConfigDown.UseVisualStyleBackColor = true;
            this.m_btnConfigDown.Click += new System.EventHandler(this.m_btnConfigDown_Click);
            // 
            // m_btnConfigUp
            // 
            this.m_btnConfigUp.AutoSize = true;
            this.m_btnConfigUp.Image = ((System.Drawing.Image)(resources.GetObject("m_btnConfigUp.Image")));
            this.m_btnConfigUp.Location = new System.Drawing.Point(252, 114);
            this.m_btnConfigUp.Name = "m_btnConfigUp";
            this.m_btnConfigUp.Size = new System.Drawing.Size(30, 30);
            this.m_btnConfigUp.TabIndex = 1;
            this.m_btnConfigUp.UseVisualStyleBackColor = true;
            this.m_btnConfigUp.Click += new System.EventHandler(this.m_btnConfigUp_Click);
            // 
            // m_btnConfigRemove
            // 
            this.m_btnConfigRemove.AutoSize = true;
            this.m_btnConfigRemove.Image = ((System.Drawing.Image)(resources.GetObject("m_btnConfigRemove.Image")));
            this.m_btnConfigRemove.Location = new System.Drawing.Point(252, 78);
            this.m_btnConfigRemove.Name = "m_btnConfigRemove";
            this.m_btnConfigRemove.Size = new System.Drawing.Size(30, 30);
            this.m_btnConfigRemove.TabIndex = 1;
            this.m_btnConfigRemove.UseVisualStyleBackColor = true;
            this.m_btnConfigRemove.Click += new System.EventHandler(this.m_btnConfigRemove_Click);
            // 
            // m_btnConfigReplace
            // 
            this.m_btnConfigReplace.AutoSize = true;
            this.m_btnConfigReplace.Image = ((System.Drawing.Image)(resources.GetObject("m_btnConfigReplace.Image")));
            this.m_btnConfigReplace.Location = new System.Drawing.Point(252, 42);
            this.m_btnConfigReplace.Name = "m_btnConfigReplace";
            this.m_btnConfigReplace.Size = new System.Drawing.Size(30, 30);
            this.m_btnConfigReplace.TabIndex = 1;
            this.m_btnConfigReplace.UseVisualStyleBackColor = true;
            this.m_btnConfigReplace.Click += new System.EventHandler(this.m_btnConfigReplace_Click);
            // 
            // m_btnConfigAdd
            // 
            this.m_btnConfigAdd.AutoSize = true;
            this.m_btnConfigAdd.Image = ((System.Drawing.Image)(resources.GetObject("m_btnConfigAdd.Image")));
            this.m_btnConfigAdd.Location = new System.Drawing.Point(252, 6);
            this.m_btnConfigAdd.Name = "m_btnConfigAdd";
            this.m_btnConfigAdd.Size = new System.Drawing.Size(30, 30);
            this.m_btnConfigAdd.TabIndex = 1;
            this.m_btnConfigAdd.UseVisualStyleBackColor = true;
            this.m_btnConfigAdd.Click += new System.EventHandler(this.m_btnConfigAdd_Click);
            // 
            // m_listAvailable
            // 
            this.m_listAvailable.FullRowSelect = true;
            this.m_listAvailable.HideSelection = false;
            this.m_listAvailable.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            listViewItem1,
            listViewItem2});
            this.m_listAvailable.Location = new System.Drawing.Point(0, 6);
            this.m_listAvailable.MultiSelect = false;
            this.m_listAvailable.Name = "m_listAvailable";
            this.m_listAvailable.Size = new System.Drawing.Size(246, 241);
            this.m_listAvailable.SmallImageList = this.m_grabberIcons;
            this.m_listAvailable.TabIndex = 0;
            this.m_listAvailable.UseCompatibleStateImageBehavior = false;
            this.m_listAvailable.View = System.Windows.Forms.View.List;
            this.m_listAvailable.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.m_listAvailable_MouseDoubleClick);
            this.m_listAvailable.SelectedIndexChanged += new System.EventHandler(this.m_listAvailable_SelectedIndexChanged);
            // 
            // m_grabberIcons
            // 
            this.m_grabberIcons.ColorDepth = System.Windows.Forms.ColorDepth.Depth24Bit;
            this.m_grabberIcons.ImageSize = new System.Drawing.Size(24, 24);
            this.m_grabberIcons.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // m_listConfig
            // 
            this.m_listConfig.FullRowSelect = true;
            this.m_listConfig.HideSelection = false;
            this.m_listConfig.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            listViewItem3,
            listViewItem4});
            this.m_listConfig.Location = new System.Drawing.Point(288, 6);
            this.m_listConfig.MultiSelect = false;
            this.m_listConfig.Name = "m_listConfig";
            this.m_listConfig.Size = new System.Drawing.Size(244, 241);
            this.m_listConfig.SmallImageList = this.m_grabberIcons;
            this.m_listConfig.TabIndex = 0;
            this.m_listConfig.UseCompatibleStateImageBehavior = false;
            this.m_listConfig.View = System.Windows.Forms.View.List;
            this.m_listConfig.SelectedIndexChanged += new System.EventHandler(this.m_listConfig_SelectedIndexChanged);
            // 
            // btnApply
            // 
            this.btnApply.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnApply.Location = new System.Drawing.Point(230, 289);
            this.btnApply.Name = "btnApply";
            this.btnApply.Size = new System.Drawing.Size(103, 35);
            this.btnApply.TabIndex = 0;
            this.btnApply.Text = "Apply";
            this.btnApply.UseVisualStyleBackColor = true;
            this.btnApply.Click += new System.EventHandler(this.btnApply_Click);
            // 
            // GrabberDialog
            // 
            this.AcceptButton = this.m_btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.m_btnCancel;
            this.ClientSize = new System.Drawing.Size(561, 336);
            this.Controls.Add(this.m_grabberTabControl);
            this.Controls.Add(this.m_btnCancel);
            this.Controls.Add(this.btnApply);
            this.Controls.Add(this.m_btnOK);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "GrabberDialog";
            this.Text = "Capture configuration";
            this.m_grabberTabControl.ResumeLayout(false);
            this.m_tabPageConfig.ResumeLayout(false);
            this.m_tabPageConfig.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion

        /// <summary>
        /// Components are disposed first, and the finally block still runs the base disposal if
        /// that throws.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if(disposing) {
                try {
                    DisposeComponents();
                } finally {
                    base.Dispose(true);
                }
            } else {
                base.Dispose(false);
            }
        }

        /// <summary>
        /// Rows minus the trailing "(End)" row, so after ShowChain this is the number of grabbers
        /// that have info.
        /// </summary>
        private int ChainListItemsCount() { return m_listConfig.Items.Count - 1; }


        private void m_btnConfigAdd_Click(object sender, EventArgs e) { OnAdd(); }

        private void m_btnConfigReplace_Click(object sender, EventArgs e) { OnReplace(); }

        private void m_btnConfigRemove_Click(object sender, EventArgs e) { OnRemove(); }

        private void m_btnConfigUp_Click(object sender, EventArgs e) { OnUp(); }

        private void m_btnConfigDown_Click(object sender, EventArgs e) { OnDown(); }

        /// <summary>
        /// Double clicks on the available list do nothing.
        /// </summary>
        private void m_listAvailable_MouseDoubleClick(object sender, MouseEventArgs e) {}

        private void m_listAvailable_SelectedIndexChanged(object sender, EventArgs e) {
            EnableButtons();
        }

        private void m_listConfig_SelectedIndexChanged(object sender, EventArgs e) {
            // With chain A→B→C the rows are C, B, A, (End); selecting C (the source) or an empty
            // chain lists source grabbers, while any other row or no selection lists improvers.
            if((0 !=
                ChainListItemsCount()) && (SourceChainIndex() != SelectedChainIndex()))
                ShowInstalled(GrabberType.Improver); else ShowInstalled(GrabberType.Source);
            EnableButtons();
        }

        /// <summary>
        /// The Configuration tab is a plain TabPage, so the type test skips it.
        /// </summary>
        private void btnApply_Click(object sender, EventArgs e) {
            // apply settings on all tab pages
            foreach (object tabPageObj in m_grabberTabControl.TabPages)
            {
                GrabberTabPage tabPage = tabPageObj as GrabberTabPage;
                if (tabPage != null) tabPage.ApplyChanges();
            }
        }

        #region Configuration (From top to bottom of screen, back to source)

        /// <summary>
        /// For A→B→C, n runs 1, 2, 3, 4 and 3 is returned; a null head returns 0.
        /// </summary>
        private int ChainCount() {
            IGrabber grabber = m_connection.Input;
            if(null == grabber) return 0;
            int n = 1;
            do {
                grabber = grabber.Input;
                ++n;
            } while(null != grabber);
            return (n - 1);
        }

        private void ShowChain() {
            int n = ChainCount();
            m_listConfig.Clear();
            // Keeps only the first tab, Configuration, removing property tabs from the end.
            if(m_grabberTabControl.TabPages.Count > 1) {
                // Remove all the configuration pages
                do m_grabberTabControl.TabPages.RemoveAt(m_grabberTabControl.TabPages.Count - 1);
                while(m_grabberTabControl.TabPages.Count > 1);
            }

            IGrabber grabber = m_connection.Input;
            if(null != grabber) do {
                GrabberInfoBase info = grabber.Info;

                if(null != info) {
                    // Inserting at 0 reverses the order: A→B→C becomes rows C, B, A.
                    m_listConfig.Items.Insert(0, info.Name, info.Name);
                    m_grabberTabControl.TabPages.Add(grabber.PropertyTab);
                }
                // A grabber without info gets no row, and the walk still moves on to its input.
                grabber = grabber.Input;
            } while(null != grabber);
            // The "(End)" row maps to chain index -1; adding while it is selected makes the new
            // grabber the head.
            m_listConfig.Items.Add("(End)");

            // Selecting row 0 (the source) fires m_listConfig_SelectedIndexChanged, which
            // refilters the available list and the buttons.
            if(ChainListItemsCount() > 0) {
                m_listConfig.Items[0].Selected = true;
                m_listConfig.Select();
            }
        }
        #endregion

        private void ShowInstalled(GrabberType type) {
            // Clearing drops the selection too, so Add and Replace stay disabled until another
            // available row is picked.
            m_listAvailable.Items.Clear();
            foreach(string name in m_grabbersAvailable.Names) {
                if(m_grabbersAvailable.get_Type(name) == type)
                    m_listAvailable.Items.Add(name, name);
            }
        }

        private void EnableButtons()
        {
            m_btnConfigAdd.Enabled = CanAdd();
            m_btnConfigReplace.Enabled = CanReplace();
            m_btnConfigRemove.Enabled = CanRemove();
            m_btnConfigUp.Enabled = CanUp();
            m_btnConfigDown.Enabled = CanDown();
        }

        #region Add button (Insert a newly selected grabber into the chain)

        /// <summary>
        /// Nothing may be added beyond the source; with rows C, B, A, (End), selecting C blocks
        /// Add.
        /// </summary>
        bool CanAdd() {
            if(!SingleSelectedInstalled()) return false;
            if(0 == ChainListItemsCount()) return true;
            return (SelectedChainIndex() != SourceChainIndex());
        }

        private void OnAdd() {
            if(CanAdd()) {
                if(0 == ChainListItemsCount()) {
                    InsertGrabberBefore(0, NewSelectedInstalledGrabber());
                } else if(SingleSelectedChain()) {
                    if(-1 == SelectedChainIndex())
                        InsertGrabberBefore(0, NewSelectedInstalledGrabber());
                    else
                        InsertGrabberAfter(SelectedChainIndex(), NewSelectedInstalledGrabber());
                } else return;

                ChainChanged();
                // Index ChainListItemsCount() - 1 is the bottom grabber row, the head.
                m_listConfig.Items[ChainListItemsCount() - 1].Selected = true;
                m_listConfig.Select();
            }
        }
        #endregion

        #region Replace button (Substitute a newly selected grabber for the selected chain item)

        /// <summary>
        /// Allowed on any grabber row, including the source, where the available list holds only
        /// source types.
        /// </summary>
        bool CanReplace() {
            return (SelectedChainIndexValid() && SingleSelectedInstalled());
        }

        private void OnReplace() {
            if(CanReplace())
                if(SingleSelectedChain()) {
                    // Removing at nAt and inserting back before the head or after nAt - 1 puts the
                    // new grabber in the same slot.
                    int nAt = SelectedChainIndex();
                    RemoveGrabber(nAt);
                    if(0 == nAt) InsertGrabberBefore(0, NewSelectedInstalledGrabber());
                    else InsertGrabberAfter(nAt - 1, NewSelectedInstalledGrabber());
                    ChainChanged();
                }
        }
        #endregion

        #region Remove button (Remove the selected grabber from the chain)

        /// <summary>
        /// The source may be removed only when it is the sole grabber.
        /// </summary>
        bool CanRemove() {
            return (SelectedChainIndexValid() && ((SelectedChainIndex() != SourceChainIndex()) ||
                (1 == ChainListItemsCount())));
        }

        private void OnRemove() {
            if(CanRemove())
                if(SingleSelectedChain()) {
                    int nAt = SelectedChainIndex();
                    RemoveGrabber(nAt);
                    ChainChanged();
                }
        }
        #endregion

        #region Up button (Move the selected grabber one further away from the source in the chain)

        /// <summary>
        /// For A→B→C→D the source index is 3, so only indexes 0 and 1 may move up and nothing swaps
        /// with the source.
        /// </summary>
        bool CanUp() {
            return (SelectedChainIndexValid() &&
                ((SourceChainIndex() - 1) > SelectedChainIndex()));
        }

        private void OnUp() {
            if(CanUp())
                if(SingleSelectedChain()) {
                    int nAt = SelectedChainIndex();
                    // For A→B→C→D with B at 1: removal gives A→C→D, then insertion after C gives
                    // A→C→B→D.
                    IGrabber grabber = RemoveGrabber(nAt);
                    InsertGrabberAfter(nAt, grabber);
                    ChainChanged();
                }
        }
        #endregion

        #region Down button (Move the selected grabber one closer to the source in the chain)

        /// <summary>
        /// Excludes the head (index 0), which is already as close to the head as it goes, and the
        /// source.
        /// </summary>
        bool CanDown() {
            return (SelectedChainIndexValid() && (SelectedChainIndex() != SourceChainIndex()) &&
                0 < SelectedChainIndex());
        }

        private void OnDown() {
            if(CanDown()) {
                if(SingleSelectedChain()) {
                    int nAt = SelectedChainIndex();
                    IGrabber grabber = RemoveGrabber(nAt);
                    // For A→B→C→D with C at 2: removal gives A→B→D, then insertion before index 1
                    // gives A→C→B→D, one row lower in the list.
                    InsertGrabberBefore(nAt - 1, grabber);
                    ChainChanged();
                }
            }
        }
        #endregion

        #region Selection (Chain)

        /// <summary>
        /// Turns a row number into position from head: with rows C, B, A, (End), row 1 gives 2 - 1
        /// = 1 (B), "(End)" gives -1, and no selection gives SourceChainIndex() + 1.
        /// </summary>
        private/* zero at the bottom */ int SelectedChainIndex() {
            return (SourceChainIndex() - SelectedIndex(m_listConfig));
        }

        private bool SingleSelectedChain() { return SingleSelected(m_listConfig); }

        private int SourceChainIndex() { return ChainListItemsCount() - 1; }

        /// <summary>
        /// Accepts only grabber rows, excluding "(End)" and an empty selection.
        /// </summary>
        private bool SelectedChainIndexValid() {
            int n = SelectedChainIndex();
            return ((n >= 0) && (n < ChainListItemsCount()));
        }
        #endregion

        #region Selection (installed grabbers)

        private int SelectedInstalledIndex() { return SelectedIndex(m_listAvailable); }

        private bool SingleSelectedInstalled() { return SingleSelected(m_listAvailable); }
        #endregion

        #region Chain manipulation

        /// <summary>
        /// On failure the user sees a message and null is returned; both insert methods ignore
        /// null.
        /// </summary>
        private IGrabber NewSelectedInstalledGrabber() {
            IGrabber newGrabber;
            string name = SelectedInstalledName();

            newGrabber = m_grabbersAvailable.Create(name);
            if(null == newGrabber) MessageBox.Show("The system was unable to create the '" + name +
                "' component. Its installation may be corrupt", "Mishap");
            return newGrabber;
        }

        /// <summary>
        /// Returns the unlinked grabber, whose Input still points at its old successor until a
        /// later insert overwrites it.
        /// </summary>
        private IGrabber RemoveGrabber(int positionFromHead) {
            IGrabber grabber = null;
            if(0 == positionFromHead) {
                if(null != m_connection.Input) {
                    grabber = m_connection.Input;
                    m_connection.Input = grabber.Input;
                }
            } else {
                IGrabber before, at, after;

                if(FindGrabberAt(positionFromHead, out before, out at, out after)) {
                    grabber = at;
                    before.Input = after;
                }
            }
            return grabber;
        }

        /// <summary>
        /// The new grabber takes positionFromHead and the previous occupant follows it.
        /// </summary>
        private void InsertGrabberBefore(int positionFromHead, IGrabber newGrabber) {
            if(null != newGrabber) {
                if(0 == positionFromHead) {
                    newGrabber.Input = m_connection.Input;
                    m_connection.Input = newGrabber;
                } else {
                    IGrabber before, at, after;

                    if(FindGrabberAt(positionFromHead, out before, out at, out after)) {
                        before.Input = newGrabber;
                        newGrabber.Input = at;
                    }
                }
            }
        }

        /// <summary>
        /// The new grabber lands at positionFromHead + 1, between the grabber found there and its
        /// Input.
        /// </summary>
        private void InsertGrabberAfter(int positionFromHead, IGrabber newGrabber) {
            if(null != newGrabber) {
                IGrabber before, at, after;

                if(FindGrabberAt(positionFromHead, out before, out at, out after)) {
                    newGrabber.Input = after;
                    at.Input = newGrabber;
                }
            }
        }

        /// <summary>
        /// ShowChain resets the list selection to the source row, so EnableButtons runs against
        /// that row.
        /// </summary>
        private void ChainChanged() {
            ShowChain();
            EnableButtons();
        }
        #endregion

        #region Utilities

        private bool SingleSelected(ListView list) { return (1 == list.SelectedIndices.Count); }

        private int SelectedIndex(ListView list) {
            // Both lists disallow multi-select, so the first selected index is the only one.
            return list.SelectedIndices.Count < 1 ? -1 : list.SelectedIndices[0];
        }

        private string SelectedInstalledName() {
            return (SingleSelectedInstalled() ? m_listAvailable.SelectedItems[0].Text : "");
        }

        /// <summary>
        /// Walks from the head: for A→B→C and position 1 it yields before A, at B, after C; at
        /// position 0 before is null.
        /// </summary>
        bool FindGrabberAt(int positionFromHead, out IGrabber before, out IGrabber at, out IGrabber after) {
            before = null;
            at = null;
            int n = 0;

            after = m_connection.Input;
            for(; ; ) {
                before = at;
                at = after;
                after = at.Input;
                if(n == positionFromHead) return true;
                ++n;
                if(null == at) break;
            }

            return false;
        }
        #endregion
    }
}
