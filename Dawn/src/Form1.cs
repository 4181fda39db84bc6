/*
 * Hosts the main window of a node-based image-processing workflow editor. The left pane shows the
 * flowchart on one Display, with a palette Display of action nodes below it, and the right pane
 * receives tabbed image windows through a docking manager. Mouse, drag-drop and key events from
 * the chart Display go to a FlowDisplay, which hit-tests, lays out, validates and backs up the
 * chart, while this form keeps the drag state between press, move and release. Save, load and
 * template commands come from a right-click menu, and a backup left by an unsaved session is
 * offered for restore when the form is first shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using TD.SandDock;
using Altevan.ImageObjects;
using Dawn.Properties;
using Point = System.Drawing.Point;


namespace Dawn{
public class Form1 : Form{
    
    IContainer components;
    /// <summary>
    /// sandDockManager1 docks image tabs into the right split panel, while sandDockManager2 owns
    /// the left panel's Actions container and has docking turned off.
    /// </summary>
    SandDockManager sandDockManager1;
    SandDockManager sandDockManager2;
    Panel panel1;
    DockContainer dockContainer3;
    public System.Windows.Forms.Label imagePixelsText2;
    System.Windows.Forms.Label currentPixelLabel;
    public System.Windows.Forms.Label imageSizeText;
    System.Windows.Forms.Label imageSizeLabel;
    public System.Windows.Forms.Label currentPixelText;
    public System.Windows.Forms.Label imagePixelsText1;
    public Panel StatsPanel;
    public System.Windows.Forms.Label imagePixelsLabel;
    /// <summary>
    /// Palette surface inside the Actions window. The chart surface is display, although
    /// InitializeComponent gives both controls the Name display1.
    /// </summary>
    public Display display1;
    public DockableWindow dockableWindow3;
    PictureBox welcomeImage;
    HelpProvider helpProvider1;
    public System.Windows.Forms.Label imagePixelsText3;
    PictureBox pictureBox1;
    public Display display;
    public SplitContainer splitContainer1;

    /// <summary>
    /// Last pointer position in display client pixels during a left-button pan. ChangePan measures
    /// each move from it and then replaces it, so the image follows the pointer step by step.
    /// </summary>
    Point panOrigin;

    /// <summary>
    /// Highlighted data node. It is static and is set by mouse-down, by the click completion
    /// handler and by tab activation, and each of these clears the previous node's highlight first.
    /// </summary>
    public static DataNode selectedNode;
    /// <summary>
    /// A single reusable label that shows a data node's errorMessage over the display.
    /// diagnosticsVisible records whether it is currently added to the display's controls.
    /// </summary>
    System.Windows.Forms.Label diagnosticLabel = new System.Windows.Forms.Label();
    /// <summary>
    /// Flowchart label being edited in place. Its type has StartEdit and FinishEdit, unlike the
    /// fully qualified Windows Forms labels above. CurtailLabelEditing finishes and clears it.
    /// </summary>
    Label selectedLabel;
    /// <summary>
    /// Node under the left button since mouse-down, or null when no node drag is in progress.
    /// Mouse-move moves it, and mouse-up commits or reverts the result.
    /// </summary>
    Node draggingNode;
    /// <summary>
    /// Node location minus pointer image location at mouse-down. It is added back on each move, so
    /// a dragged data node keeps its grab point instead of jumping to the pointer.
    /// </summary>
    Point dragOffset;
    /// <summary>
    /// Checked when the delayed click completes. The image window is opened or activated only while
    /// it is false.
    /// </summary>
    static bool mouseClickedTwice;
    /// <summary>
    /// Set false at mouse-down and true on any move, so a press and release without movement does
    /// not rearrange the chart.
    /// </summary>
    bool mouseMoved;
    /// <summary>
    /// Becomes true once the dragged data node has been split from its link, so the split happens
    /// at most once per drag.
    /// </summary>
    bool nodeDetached;
    /// <summary>
    /// Data node hit by the last left click. The worker's completion handler reads it after
    /// OnMouseClick has returned.
    /// </summary>
    static DataNode mouseClickDataNode;
    /// <summary>
    /// Display-pixel position at mouse-down. The squared distance from this point decides when a
    /// dragged data node detaches.
    /// </summary>
    Point dragOrigin;
    /// <summary>
    /// Image-pixel position of the previous move event while an action node is dragged, so
    /// ApplyDrag receives only the step since that event.
    /// </summary>
    Point dragStage;
    bool diagnosticsVisible = false;

    /// <summary>
    /// Wraps the chart Display. It is created in the constructor after InitializeComponent, so
    /// handlers that can run earlier must check it for null, as OnResizeDisplay does.
    /// </summary>
    public FlowDisplay flowDisplay;
    /// <summary>
    /// Wraps the palette Display. Palette drops clone a node from it by name.
    /// </summary>
    FlowPalette flowPalette;

    [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
    public static extern int GetDoubleClickTime();

    protected override void Dispose(bool disposing)
    {
	    if (disposing && (components != null)){
		    components.Dispose();
	    }
	    base.Dispose(disposing);
    }

	/// <summary>
	/// Builds the control tree. The split container's left panel holds the chart display, with a
	/// hidden help picture box over it, above a bottom-docked Actions window that holds the palette
	/// display and a stats panel. The right panel holds the welcome image and serves as the dock
	/// target for image tabs. Layout is suspended on each container first and resumed at the end.
	/// </summary>
	private void InitializeComponent()
	{
        ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
        this.sandDockManager1 = new TD.SandDock.SandDockManager();
        this.splitContainer1 = new System.Windows.Forms.SplitContainer();
        this.panel1 = new System.Windows.Forms.Panel();
        this.pictureBox1 = new System.Windows.Forms.PictureBox();
        this.display = new Altevan.ImageObjects.Display();
        this.dockContainer3 = new TD.SandDock.DockContainer();
        this.dockableWindow3 = new TD.SandDock.DockableWindow();
        this.display1 = new Altevan.ImageObjects.Display();
        this.StatsPanel = new System.Windows.Forms.Panel();
        this.imagePixelsText3 = new System.Windows.Forms.Label();
        this.imagePixelsText2 = new System.Windows.Forms.Label();
        this.currentPixelLabel = new System.Windows.Forms.Label();
        this.imageSizeText = new System.Windows.Forms.Label();
        this.imagePixelsLabel = new System.Windows.Forms.Label();
        this.imageSizeLabel = new System.Windows.Forms.Label();
        this.currentPixelText = new System.Windows.Forms.Label();
        this.imagePixelsText1 = new System.Windows.Forms.Label();
        this.sandDockManager2 = new TD.SandDock.SandDockManager();
        this.welcomeImage = new System.Windows.Forms.PictureBox();

        this.helpProvider1 = new System.Windows.Forms.HelpProvider();


        this.splitContainer1.Panel1.SuspendLayout();
        this.splitContainer1.Panel2.SuspendLayout();
        this.splitContainer1.SuspendLayout();
        this.panel1.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
        this.dockContainer3.SuspendLayout();
        this.dockableWindow3.SuspendLayout();
        this.StatsPanel.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.welcomeImage)).BeginInit();
        this.SuspendLayout();
        // 
        // sandDockManager1
        // 
        this.sandDockManager1.AllowKeyboardNavigation = false;
        this.sandDockManager1.DockSystemContainer = this.splitContainer1.Panel2;
        this.sandDockManager1.MaximumDockContainerSize = 50000;
        this.sandDockManager1.OwnerForm = this;
        this.sandDockManager1.Renderer = new TD.SandDock.Rendering.Office2003Renderer();

        this.sandDockManager1.ActiveTabbedDocumentChanged += new System.EventHandler(this.sandDockManager1_ActiveTabbedDocumentChanged);

        // 
        // splitContainer1
        // 
        this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
        this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
        this.splitContainer1.Location = new System.Drawing.Point(0, 0);
        this.splitContainer1.Name = "splitContainer1";
        // 
        // splitContainer1.Panel1
        // 
        this.splitContainer1.Panel1.Controls.Add(this.panel1);
        this.splitContainer1.Panel1.Controls.Add(this.dockContainer3);
        // 
        // splitContainer1.Panel2
        // 
        this.splitContainer1.Panel2.BackColor = System.Drawing.SystemColors.ActiveCaptionText;
        this.splitContainer1.Panel2.Controls.Add(this.welcomeImage);
        this.splitContainer1.Size = new System.Drawing.Size(1190, 844);
        this.splitContainer1.SplitterDistance = 392;
        this.splitContainer1.TabIndex = 20;
        // 
        // panel1
        // 
        this.panel1.Controls.Add(this.pictureBox1);
        this.panel1.Controls.Add(this.display);
        this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
        this.panel1.Location = new System.Drawing.Point(0, 0);
        this.panel1.Name = "panel1";
        this.panel1.Size = new System.Drawing.Size(392, 734);
        this.panel1.TabIndex = 19;

        //
        // helpButton
        //
        this.pictureBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Right| System.Windows.Forms.AnchorStyles.Bottom)));
        this.pictureBox1.BackColor = System.Drawing.Color.FromArgb(109, 109, 109);
        this.pictureBox1.Image = global::Dawn.Properties.Resources.help2;
        this.pictureBox1.Location = new System.Drawing.Point(324, 668);
        this.pictureBox1.Name = "helpButton";
        this.pictureBox1.Size = new System.Drawing.Size(50, 49);
        this.pictureBox1.TabIndex = 17;
        this.pictureBox1.TabStop = false;
        this.pictureBox1.Click +=new EventHandler(OnHelp);
        this.pictureBox1.Visible = false;
        
        //
        // display
        //
        this.display.AllowDrop = true;
        this.display.BackColor = System.Drawing.Color.FromArgb(109, 109, 109);
        this.display.BufferMode = Altevan.ImageObjects.BufferModes.Never;
        this.display.Dock = System.Windows.Forms.DockStyle.Fill;
        this.helpProvider1.SetHelpKeyword(this.display, "workflow display");
        this.helpProvider1.SetHelpNavigator(this.display, System.Windows.Forms.HelpNavigator.KeywordIndex);
        this.display.Location = new System.Drawing.Point(0, 0);
        this.display.Name = "display1";
        this.helpProvider1.SetShowHelp(this.display, true);
        this.display.Size = new System.Drawing.Size(392, 734);
        this.display.SnapMode = Altevan.ImageObjects.SnapModes.Off;
        this.display.TabIndex = 16;
        this.display.Text = "display1";
        this.display.MouseUpImage += new Altevan.ImageObjects.MouseUpImageEventHandler(this.OnMouseUpImage);
        this.display.DragOver += new System.Windows.Forms.DragEventHandler(this.OnDragOverDisplay);
        this.display.MouseDownImage += new Altevan.ImageObjects.MouseDownImageEventHandler(this.OnMouseDownImage);
        this.display.MouseWheelImage += new Altevan.ImageObjects.MouseWheelImageEventHandler(this.OnMouseWheelImage);
        this.display.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.OnMouseDoubleClick);
        this.display.DragDrop += new System.Windows.Forms.DragEventHandler(this.OnDragDropDisplay);
        this.display.MouseClick += new System.Windows.Forms.MouseEventHandler(this.OnMouseClick);
        this.display.Resize += new System.EventHandler(this.OnResizeDisplay);
        this.display.MouseMoveImage += new Altevan.ImageObjects.MouseMoveImageEventHandler(this.OnMouseMoveImage);
        this.display.DragEnter += new System.Windows.Forms.DragEventHandler(this.OnDragEnterDisplay);
        this.display.KeyDown += new System.Windows.Forms.KeyEventHandler(this.OnKeyDown);
        // 
        // dockContainer3
        // 
        this.dockContainer3.ContentSize = 106;
        this.dockContainer3.Controls.Add(this.dockableWindow3);
        this.dockContainer3.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.dockContainer3.LayoutSystem = new TD.SandDock.SplitLayoutSystem(new System.Drawing.SizeF(250F, 400F), System.Windows.Forms.Orientation.Vertical, new TD.SandDock.LayoutSystemBase[] {
            new TD.SandDock.ControlLayoutSystem(new System.Drawing.SizeF(250F, 400F), new TD.SandDock.DockControl[] {
                        this.dockableWindow3}, this.dockableWindow3)});
        this.dockContainer3.Location = new System.Drawing.Point(0, 734);
        this.dockContainer3.Manager = this.sandDockManager2;
        this.dockContainer3.Name = "dockContainer3";
        this.dockContainer3.Size = new System.Drawing.Size(392, 110);
        this.dockContainer3.TabIndex = 20;
        // 
        // dockableWindow3
        // 
        this.dockableWindow3.AllowClose = false;
        this.dockableWindow3.Controls.Add(this.display1);
        this.dockableWindow3.Controls.Add(this.StatsPanel);
        this.dockableWindow3.Guid = new System.Guid("12c1cb6d-daca-4b92-9b22-77838ce2470c");
        this.dockableWindow3.Location = new System.Drawing.Point(0, 22);
        this.dockableWindow3.Name = "dockableWindow3";
        this.dockableWindow3.Size = new System.Drawing.Size(392, 64);
        this.dockableWindow3.TabIndex = 0;
        this.dockableWindow3.Text = "Actions";
        // 
        // display1
        // 
        this.display1.AllowDrop = true;
        this.display1.BufferMode = Altevan.ImageObjects.BufferModes.Never;
        this.display1.Dock = System.Windows.Forms.DockStyle.Fill;
        this.display1.Location = new System.Drawing.Point(0, 0);
        this.display1.Name = "display1";
        this.display1.Size = new System.Drawing.Size(392, 64);
        this.display1.SnapMode = Altevan.ImageObjects.SnapModes.Off;
        this.display1.TabIndex = 17;
        this.display1.Text = "display1";
        this.display1.Resize += new System.EventHandler(this.OnResizeDisplay);
        // 
        // StatsPanel
        // 
        this.StatsPanel.Controls.Add(this.imagePixelsText3);
        this.StatsPanel.Controls.Add(this.imagePixelsText2);
        this.StatsPanel.Controls.Add(this.currentPixelLabel);
        this.StatsPanel.Controls.Add(this.imageSizeText);
        this.StatsPanel.Controls.Add(this.imagePixelsLabel);
        this.StatsPanel.Controls.Add(this.imageSizeLabel);
        this.StatsPanel.Controls.Add(this.currentPixelText);
        this.StatsPanel.Controls.Add(this.imagePixelsText1);
        this.StatsPanel.Dock = System.Windows.Forms.DockStyle.Fill;
        this.StatsPanel.Location = new System.Drawing.Point(0, 0);
        this.StatsPanel.Name = "StatsPanel";
        this.StatsPanel.Size = new System.Drawing.Size(392, 64);
        this.StatsPanel.TabIndex = 18;
        // 
        // imagePixelsText3
        // 
        this.imagePixelsText3.AutoSize = true;
        this.imagePixelsText3.Location = new System.Drawing.Point(84, 55);
        this.imagePixelsText3.Name = "imagePixelsText3";
        this.imagePixelsText3.Size = new System.Drawing.Size(22, 13);
        this.imagePixelsText3.TabIndex = 14;
        this.imagePixelsText3.Text = "SD";
        // 
        // imagePixelsText2
        // 
        this.imagePixelsText2.AutoSize = true;
        this.imagePixelsText2.Location = new System.Drawing.Point(84, 42);
        this.imagePixelsText2.Name = "imagePixelsText2";
        this.imagePixelsText2.Size = new System.Drawing.Size(34, 13);
        this.imagePixelsText2.TabIndex = 13;
        this.imagePixelsText2.Text = "Mean";
        // 
        // currentPixelLabel
        // 
        this.currentPixelLabel.AutoSize = true;
        this.currentPixelLabel.Location = new System.Drawing.Point(7, 10);
        this.currentPixelLabel.Name = "currentPixelLabel";
        this.currentPixelLabel.Size = new System.Drawing.Size(68, 13);
        this.currentPixelLabel.TabIndex = 5;
        this.currentPixelLabel.Text = "Current pixel:";
        // 
        // imageSizeText
        // 
        this.imageSizeText.AutoSize = true;
        this.imageSizeText.Location = new System.Drawing.Point(84, 69);
        this.imageSizeText.Name = "imageSizeText";
        this.imageSizeText.Size = new System.Drawing.Size(67, 13);
        this.imageSizeText.TabIndex = 12;
        this.imageSizeText.Text = "width, height";
        // 
        // imagePixelsLabel
        // 
        this.imagePixelsLabel.AutoSize = true;
        this.imagePixelsLabel.Location = new System.Drawing.Point(7, 29);
        this.imagePixelsLabel.Name = "imagePixelsLabel";
        this.imagePixelsLabel.Size = new System.Drawing.Size(68, 13);
        this.imagePixelsLabel.TabIndex = 6;
        this.imagePixelsLabel.Text = "Image pixels:";
        // 
        // imageSizeLabel
        // 
        this.imageSizeLabel.AutoSize = true;
        this.imageSizeLabel.Location = new System.Drawing.Point(7, 69);
        this.imageSizeLabel.Name = "imageSizeLabel";
        this.imageSizeLabel.Size = new System.Drawing.Size(60, 13);
        this.imageSizeLabel.TabIndex = 11;
        this.imageSizeLabel.Text = "Image size:";
        // 
        // currentPixelText
        // 
        this.currentPixelText.AutoSize = true;
        this.currentPixelText.Location = new System.Drawing.Point(84, 10);
        this.currentPixelText.Name = "currentPixelText";
        this.currentPixelText.Size = new System.Drawing.Size(55, 13);
        this.currentPixelText.TabIndex = 8;
        this.currentPixelText.Text = "x, y, value";
        // 
        // imagePixelsText1
        // 
        this.imagePixelsText1.AutoSize = true;
        this.imagePixelsText1.Location = new System.Drawing.Point(84, 29);
        this.imagePixelsText1.Name = "imagePixelsText1";
        this.imagePixelsText1.Size = new System.Drawing.Size(48, 13);
        this.imagePixelsText1.TabIndex = 9;
        this.imagePixelsText1.Text = "min, max";
        // 
        // sandDockManager2
        // 
        this.sandDockManager2.DockingManager = TD.SandDock.DockingManager.None;
        this.sandDockManager2.DockSystemContainer = this.splitContainer1.Panel1;
        this.sandDockManager2.OwnerForm = this;
        // 
        // welcomeImage
        // 
        this.welcomeImage.Dock = System.Windows.Forms.DockStyle.Fill;
        this.welcomeImage.Image = ((System.Drawing.Image)(resources.GetObject("welcomeImage.Image")));
        this.welcomeImage.Location = new System.Drawing.Point(0, 0);
        this.welcomeImage.Name = "welcomeImage";
        this.welcomeImage.Size = new System.Drawing.Size(794, 844);
        this.welcomeImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
        this.welcomeImage.TabIndex = 0;
        this.welcomeImage.TabStop = false;
        this.welcomeImage.MouseClick += new System.Windows.Forms.MouseEventHandler(this.WelcomeImageMouseClick);

        this.helpProvider1.HelpNamespace = "DawnHelp.chm";
        // 
        // Form1
        // 
        this.AllowDrop = true;
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(1190, 844);
        this.Controls.Add(this.splitContainer1);
        this.DoubleBuffered = true;
        this.HelpButton = true;
        this.helpProvider1.SetHelpKeyword(this, "introduction");
        this.helpProvider1.SetHelpNavigator(this, System.Windows.Forms.HelpNavigator.TableOfContents);
        this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
        this.Name = "Form1";
        this.helpProvider1.SetShowHelp(this, true);
        this.Text = "Ixsalin Dawn";
        this.Shown += new System.EventHandler(this.OnFormShown);
        this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnFormClosing);

        this.splitContainer1.Panel1.ResumeLayout(false);
        this.splitContainer1.Panel2.ResumeLayout(false);
        this.splitContainer1.ResumeLayout(false);
        this.panel1.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
        this.dockContainer3.ResumeLayout(false);
        this.dockableWindow3.ResumeLayout(false);
        this.StatsPanel.ResumeLayout(false);
        this.StatsPanel.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.welcomeImage)).EndInit();
        this.ResumeLayout(false);

    }

    /// <summary>
    /// InitializeComponent must run first, because FlowDisplay and FlowPalette wrap the displays it
    /// creates. The form and its help provider are then published through GlobalProperties.
    /// </summary>
    public Form1(){
        //
        // The InitializeComponent() call is required for Windows Forms designer support.
        //
        InitializeComponent();
        this.Text = "Ixsalin Dawn " + GlobalProperties.dawnVersion;

        flowDisplay = new FlowDisplay(display);
        flowPalette = new FlowPalette(display1);
        // These instances act as prototypes: a drop clones the palette entry whose name matches
        // the dragged text.
        flowPalette.AddNode(new Node[] {new Align(), new Combine(), new DarkMagic(), new Subtract(), new Divide(),new RGB(), new Debayer()});

        GlobalProperties.topLevelForm = this;
        GlobalProperties.helpProvider = helpProvider1;
    }

    /// <summary>
    /// Shows a copy cursor only for text (a palette node name) or a file list, and no-drop for
    /// anything else.
    /// </summary>
    void OnDragEnterDisplay(object sender, DragEventArgs e){
        if (e.Data.GetDataPresent(DataFormats.Text) || 
            e.Data.GetDataPresent(DataFormats.FileDrop))
            e.Effect = DragDropEffects.Copy;
        else
            e.Effect = DragDropEffects.None;
    }

    /// <summary>
    /// Refines the cursor for each position. A drop is never allowed over an action node or a
    /// label. Over a data node, a palette node is allowed only if that node has no output yet, and
    /// files are allowed only if its first input is empty. Empty space accepts both.
    /// </summary>
    void OnDragOverDisplay(object sender, DragEventArgs e){
        ActionNode actionNode = flowDisplay.GetHitNode(e) as ActionNode;
        Label hitLabel = flowDisplay.GetHitLabel(e);

        bool okToDropHere = (actionNode == null) && (hitLabel == null);

        DataNode dataNode = flowDisplay.GetHitNode(e) as DataNode;
        if (dataNode != null) {
            if (e.Data.GetDataPresent(DataFormats.Text))
                okToDropHere = okToDropHere && dataNode.OutputNode == null;
            else
                okToDropHere = okToDropHere && dataNode.InputNodes[0] == null;
        }

        e.Effect = okToDropHere ? DragDropEffects.Copy : DragDropEffects.None;
    }

    /// <summary>
    /// Onto a source data node, every dropped file goes to that node's LoadFiles. Onto empty space,
    /// the drop is treated as a single workflow file to open.
    /// </summary>
    void OnDragDropFiles(DragEventArgs eventArgs){
        CurtailLabelEditing();
        string[] fileNames = (string[])(eventArgs.Data.GetData(DataFormats.FileDrop, false));
        Node hitNode = flowDisplay.GetHitNode(eventArgs);
        Label hitLabel = flowDisplay.GetHitLabel(eventArgs);

        if (hitNode != null || hitLabel != null){                                              // Load FITS files to input node 
            DataNode dataNode = hitNode as DataNode;
            if (dataNode == null || dataNode.InputNodes[0] != null || hitLabel != null){  // Not a source node
                System.Windows.Forms.MessageBox.Show("Illegal target for file load");
                return;
            }
            if (dataNode.isVirtual)                                                         // Find actual node
                dataNode = dataNode.actualNode;
            dataNode.LoadFiles(fileNames);
            return;
        }

        // For example, dropping two .dawn files onto empty space shows the message and loads
        // neither.
        if (fileNames.Length > 1)
            System.Windows.Forms.MessageBox.Show("Only one workflow file can be loaded at once");
        else
            LoadWorkflow(fileNames[0]);                         // Load Dawn workflow
    }

    /// <summary>
    /// Files go to OnDragDropFiles. Otherwise the text names a palette node, which is cloned and
    /// wired into the chart with an input, an output and any extra inputs, then laid out, processed
    /// and shown.
    /// </summary>
    void OnDragDropDisplay(object sender, DragEventArgs eventArgs){
        CurtailLabelEditing();
        if (eventArgs.Data.GetDataPresent(DataFormats.FileDrop))
            OnDragDropFiles(eventArgs);
        else{
            // Works on a Clone of the palette entry rather than on the entry itself.
            ActionNode node = (ActionNode)(flowPalette.GetNode((string)eventArgs.Data.GetData(DataFormats.Text)).Clone());
            DataNode otherNode = flowDisplay.GetHitNode(eventArgs) as DataNode;

            if (otherNode == null){                                         // Dropped onto space
                // AddInputNode creates the action's first input data node, which becomes a new
                // root at the drop point.
                otherNode = node.AddInputNode();
                // Drag event X and Y are screen coordinates, so they go through PointToClient
                // before ClientToImage.
                PointF displayPoint = display.PointToClient(new Point(eventArgs.X, eventArgs.Y));
                bool insideImage;
                PointF imagePoint = display.ClientToImage(displayPoint, out insideImage);
                flowDisplay.AddRootNode(otherNode, imagePoint);
            }
            else                                                            // Dropped onto existing input node
                node.SetInputNode(otherNode, 0);

            // The action joins the chart below its input, followed by a new DataNode that is named
            // after the action and takes its result.
            flowDisplay.AddChildNode(node);

            DataNode output = new DataNode(node.Name);
            output.SetInputNode(node);
            flowDisplay.AddChildNode(output);

            // Each input beyond the first gets a new root placed relative to the previous one. For
            // example, InputCount 3 adds two more roots: the second beside the first input and the
            // third beside the second.
            for (int i = 1; i < node.InputCount; i++){
                Node previousNode = otherNode;
                otherNode = node.AddInputNode();
                flowDisplay.AddRootNode(otherNode, previousNode);
            }

            // Layout and a refresh come before Process, so the new nodes are painted first, and
            // the second refresh shows the processed result.
            flowDisplay.LayoutFlowchart();
            flowDisplay.Refresh();
            node.Process(true);
            flowDisplay.Refresh();
        }
        // Runs for file drops and palette drops alike, so the backup matches the chart after any
        // drop.
        flowDisplay.BackupWorkflow();
    }

    /// <summary>
    /// Commits any in-place label edit and forgets the label. Mouse-down and drops call this first,
    /// so an edit ends as soon as the user acts elsewhere.
    /// </summary>
    void CurtailLabelEditing(){
        if (selectedLabel != null){                                     // Finish any current label editing
            selectedLabel.FinishEdit();
            selectedLabel = null;
        }
    }

    /// <summary>
    /// A left press records the pan origin. On a node, it also starts a drag with a grab offset,
    /// and a data node hit this way becomes the highlighted selection. A right press opens the
    /// chart menu over empty space, or the node's own menu over a node.
    /// </summary>
    void OnMouseDownImage(Display sender, MouseImageEventArgs e){
        CurtailLabelEditing();

        mouseMoved = false;

        if (e.Button == MouseButtons.Left)
            panOrigin = e.Location;

        Node hitNode = flowDisplay.GetHitNode(e);
        if (hitNode == null){                                        // Not hit a node = right click for context menu
            if (e.Button == MouseButtons.Right)
                OnRightClick(sender, e);
            }
        else if (e.Button == MouseButtons.Left){                    // Hit a node - left click to select or drag it
            draggingNode = hitNode;
            dragOrigin = e.Location;
            nodeDetached = false;

            Point nodeLocation = hitNode.GetLocation();
            Point imageLocation = new Point((int)e.ImageLocation.X, (int)e.ImageLocation.Y);
            dragStage = imageLocation;                                  // ApplyDrag steps are in image pixels
            // For example, a node at image (100, 40) pressed at image (112, 47) gives dragOffset
            // (-12, -7), so later moves keep the node 12 pixels left of and 7 above the pointer.
            int xOffset = nodeLocation.X - imageLocation.X;
            int yOffset = nodeLocation.Y - imageLocation.Y;
            dragOffset = new Point(xOffset, yOffset);

            DataNode dataNode = hitNode as DataNode;                        // Select output node of image display generating actions
            if (dataNode != null){
                if (selectedNode != null) selectedNode.highlight = false;
                selectedNode = dataNode;                                    // Don't activate double click image display
                selectedNode.highlight = true;

                // Selecting a data node also removes any diagnostic label left from hovering.
                if(diagnosticsVisible){
                    diagnosticsVisible = false;
                    display.Controls.Remove(diagnosticLabel);
                    display.Refresh();
                }
            }
        }
        else if (e.Button == MouseButtons.Right){                       // Right click on a node
            hitNode.OnRightClick(sender, e.Location);
        }

    }

    /// <summary>
    /// Dragging an action node moves it by the step since the last event. A dragged data node
    /// follows the pointer and may detach. A left drag with no node pans, and otherwise hovering a
    /// data node that has an errorMessage shows that message.
    /// </summary>
    void OnMouseMoveImage(Display sender, MouseImageEventArgs e){           // Image x and y locations are in image pixel coordinate system, with top left = 0,0 of first pixel
        mouseMoved = true;
        if (draggingNode is ActionNode){
            ActionNode actionNode = draggingNode as ActionNode;
            // The delta is in whole image pixels, and dragStage is then advanced so the next event
            // sends only its own step.
            flowDisplay.ApplyDrag(actionNode, new Point((int)e.ImageLocation.X - dragStage.X, (int)e.ImageLocation.Y - dragStage.Y));
            dragStage = new Point((int)e.ImageLocation.X, (int)e.ImageLocation.Y);
            flowDisplay.Refresh();
        }
        else if (draggingNode is DataNode){
            DataNode dataNode = draggingNode as DataNode;
            dataNode.SetLocation(new Point((int)e.ImageLocation.X + dragOffset.X, (int)e.ImageLocation.Y + dragOffset.Y));
            // Squared distance in display pixels, so 500 means about 22 pixels. For example, a
            // move of (15, 17) gives 225 + 289 = 514, which detaches the node.
            double dragDistance = Math.Pow(e.Location.X - dragOrigin.X, 2) + Math.Pow(e.Location.Y - dragOrigin.Y, 2);

            if (dragDistance > 500 && dataNode.OutputNode != null && !nodeDetached){ // Break link to data node => create new data node
                if (dataNode.InputNodes[0] != null){            // Normal node
                    Node inputNode = dataNode.InputNodes[0];
                    ActionNode node = dataNode.OutputNode as ActionNode;

                    // The original node keeps its input but no longer feeds the action. From here
                    // the drag continues on newNode, an unconnected replacement holding the
                    // action's input slot, which mouse-up can attach to another data node.
                    dataNode.OutputNode = null;

                    DataNode newNode = new DataNode(dataNode.Name);     // Create new data node
                    newNode.SetInputNode(null);                         // Don't link to action node yet - do on mouse up
                    newNode.OutputNode = node;                          // Actually set output of branching data node
                    node.SetInputNode(dataNode, newNode);               // Set new input - replacing virtual input with new data node (problem if consecutive virtual inputs).

                    flowDisplay.AddRootNode(newNode);                   // Root node gets re-laid, but rootComponentSize not adjusted for new node.

                    draggingNode = newNode;                             // Continue dragging existing node and keep existing one where it is.
                    nodeDetached = true;
                }
                else if (dataNode.isVirtual){                       // Virtual node
                    // With no input, a virtual node is detached by making it ordinary again and
                    // removing it from its actual node's virtualNodes.
                    dataNode.isVirtual = false;
                    dataNode.actualNode.virtualNodes.Remove(dataNode);
                    nodeDetached = true;
                }
            }
            // Relaid around draggingNode on every move event, whether or not a detach happened.
            flowDisplay.LayoutFlowchart(draggingNode);
            flowDisplay.Refresh();
        }
        else if (e.Button == MouseButtons.Left)                         // No node selected - drag image
            ChangePan(e.Location);
        else {                                                          // Not dragging a node => show diagnostic message if over node
            DataNode node = flowDisplay.GetHitNode(e) as DataNode;

            if (node != null && node.errorMessage != null){
                diagnosticsVisible = true;
                diagnosticLabel.AutoSize = true;
                Point location = node.GetLocation();
                // Converts image coordinates to display pixels by subtracting the origin and
                // scaling by Zoom, with 25 image pixels added on x to place the label beside the
                // node. For example, node x 300, origin x 100 and zoom 2 give (300 - 100 + 25) * 2
                // = 450.
                float xLoc = (location.X - display.DisplayOrigin.x + 25) * display.Zoom;
                float yLoc = (node.GetLocation().Y - display.DisplayOrigin.y) * display.Zoom;
                diagnosticLabel.Location = new Point((int)xLoc, (int)yLoc);
                diagnosticLabel.Text = node.errorMessage;
                diagnosticLabel.Visible = true;
                diagnosticLabel.BackColor = Color.White;
                display.Controls.Add(diagnosticLabel);
                display.Refresh();
            }

            else if (diagnosticsVisible){
                diagnosticsVisible = false;
                display.Controls.Remove(diagnosticLabel);
                display.Refresh();
            }
        }
    }

    /// <summary>
    /// A node drag is committed only if the pointer moved. A dragged action reorders its input
    /// branches. A connected data node dropped on a data node with no output becomes the action's
    /// input, and this is reverted if FlowLayoutIsValid fails. Dropped on a node that already has
    /// an output, it becomes a virtual copy. A root dropped on empty space changes the root order,
    /// which is also reverted if invalid.
    /// </summary>
    void OnMouseUpImage(Display sender, MouseImageEventArgs e){             // Finish dragging image pan or node
        if (draggingNode != null && mouseMoved){
            if (draggingNode is ActionNode)
                flowDisplay.ReorderInputBranches(draggingNode as ActionNode);
            else if (draggingNode is DataNode && draggingNode.OutputNode != null){
                DataNode hitNode = flowDisplay.GetHitNode(e, draggingNode) as DataNode;
               
                if (hitNode != null){
                    if (hitNode.OutputNode == null){                            // Add new node as new input on target
                        hitNode.Name = draggingNode.Name;

                        ActionNode node = draggingNode.OutputNode as ActionNode;
                        if (node != null){                                      // Check still legal to connect
                            node.SetInputNode(draggingNode, hitNode);           // Link to hitnode
                            hitNode.OutputNode = node;
                            // Roots are copied before RemoveNode so the change can be rolled back.
                            // On an invalid layout, the dragged node, the root order and the
                            // action's input link are all restored, and the target loses its
                            // output again.
                            List<Node> rootNodes = flowDisplay.CopyRootNodes();
                            flowDisplay.RemoveNode(draggingNode);
                            if (!flowDisplay.FlowLayoutIsValid()){            
                                flowDisplay.AddNode(draggingNode);
                                flowDisplay.SetRootNodes(rootNodes);
                                node.SetInputNode(hitNode, draggingNode);       // Link to hitnode
                                hitNode.OutputNode= null;
                            }
                            else
                                node.Process(true);
                        }
                    }
                    else {                                                      // Virtual image of existing output node
                        DataNode draggingDataNode = draggingNode as DataNode;
                        // Skipped when the target is already a virtual copy of the dragged node.
                        // Otherwise the dragged node becomes virtual, pointing at the real node
                        // behind the target, and its own virtual copies are moved to point at that
                        // real node as well.
                        if (!hitNode.isVirtual || hitNode.actualNode != draggingDataNode){
                            draggingDataNode.isVirtual = true;

                            // If a window exists for the virtual node, then close it.
                            ImageDisplay virtualNodeImageDisplay = draggingDataNode.GetImageDisplay();
                            if (virtualNodeImageDisplay != null)
                                virtualNodeImageDisplay.Close();

                            DataNode parent = hitNode.isVirtual ? hitNode.actualNode : hitNode;
                            draggingDataNode.Name = parent.Name;
                            draggingDataNode.actualNode = parent;
                            parent.virtualNodes.Add(draggingDataNode);
                            foreach (DataNode virtualNode in draggingDataNode.virtualNodes){
                                virtualNode.actualNode = parent;
                                parent.virtualNodes.Add(virtualNode);
                            }
                        }
                    }
                }else if (flowDisplay.rootNodes.Contains(draggingNode)){       // Hit empty space - check the new component index doesn't break (eg) a flowchart dependancy
                    List<Node> rootNodes = flowDisplay.CopyRootNodes();
                    // Moves the root to a position taken from the release point. The copied list
                    // restores the old order if the new one breaks the chart.
                    flowDisplay.ChangeRootNodeIndexPosition(draggingNode, e.ImageLocation);
                    if (!flowDisplay.FlowLayoutIsValid())
                        flowDisplay.SetRootNodes(rootNodes);
                }

            }
        }

        // Runs on every release, including a pan or a press without movement.
        draggingNode = null;
        flowDisplay.LayoutRootNodes();
        flowDisplay.LayoutFlowchart();
        flowDisplay.Refresh();
        flowDisplay.BackupWorkflow();
    }

    /// <summary>
    /// Handles resizing for both displays. The null checks cover resizes that happen before the
    /// constructor has created the wrappers.
    /// </summary>
    void OnResizeDisplay(object sender, EventArgs e){
        if (flowDisplay != null)
            flowDisplay.Resize();

        if (flowPalette != null)
            flowPalette.Resize();
    }
    
    /// <summary>
    /// Starts in-place editing of the label under a left double-click, just as a single click does
    /// in OnMouseClick.
    /// </summary>
    void OnMouseDoubleClick(object sender, MouseEventArgs eventArgs){
        if (eventArgs.Button == MouseButtons.Left){
            Label hitLabel = flowDisplay.GetHitLabel(eventArgs);
            if (hitLabel != null){
                selectedLabel = hitLabel;
                hitLabel.StartEdit(display);
            }
        }
    }
    
    /// <summary>
    /// A left click on a label starts editing and stops there. A click on a data node sets the wait
    /// cursor and starts a BackgroundWorker, whose completion handler runs back on the UI thread.
    /// </summary>
    void OnMouseClick(object sender, MouseEventArgs e){                 // Left click = edit label
        if (e.Button == MouseButtons.Left){
            Label hitLabel = flowDisplay.GetHitLabel(e);
            if (hitLabel != null){
                selectedLabel = hitLabel;
                hitLabel.StartEdit(display);
                return;
            }
            Node hitNode = flowDisplay.GetHitNode(e);
            if (hitNode != null){
                DataNode dataNode = hitNode as DataNode;                                        // Select output node of image display generating actions
                if (dataNode != null){

                    this.Cursor = Cursors.WaitCursor;
                    // Kept in static fields because the completion handler reads them later rather
                    // than receiving them from the worker.
                    mouseClickDataNode = dataNode;
                    mouseClickedTwice = false;

                    System.ComponentModel.BackgroundWorker mouseClickDelay = new System.ComponentModel.BackgroundWorker();
                    mouseClickDelay.DoWork += new DoWorkEventHandler(mouseClickBackgroundWorkerDelay);
                    mouseClickDelay.RunWorkerCompleted += new RunWorkerCompletedEventHandler(mouseClickBackgroundWorkerAction);
                    mouseClickDelay.RunWorkerAsync();
                }
            }
        }
    }

    /// <summary>
    /// DoWork for the click worker. It has no body, so completion follows as soon as the worker
    /// thread runs it.
    /// </summary>
    void mouseClickBackgroundWorkerDelay(object sender, DoWorkEventArgs e){
    }

    /// <summary>
    /// Restores the cursor and moves the highlight to the clicked node, or to its actual node if
    /// the clicked one is virtual, repainting after each change. It then activates the node's
    /// existing image window, or creates one if the frame list is not empty.
    /// </summary>
    void mouseClickBackgroundWorkerAction(object sender, RunWorkerCompletedEventArgs e){
        this.Cursor = Cursors.Default;

            if (selectedNode != null){
                selectedNode.highlight = false;
                flowDisplay.Refresh();
                Application.DoEvents();
            }

            selectedNode = mouseClickDataNode.isVirtual ? mouseClickDataNode.actualNode : mouseClickDataNode;    // Use real node to display, even if virtual was selected
            selectedNode.highlight = true;
            flowDisplay.Refresh();
            Application.DoEvents();

            if (!mouseClickedTwice){
                DataNode clickNode = mouseClickDataNode.isVirtual ? mouseClickDataNode.actualNode : mouseClickDataNode;
                ImageDisplay imageDisplay = clickNode.GetImageDisplay();

                if (imageDisplay != null)
                    imageDisplay.Activate();
                else if (!clickNode.frameList.Empty())
                    clickNode.SetImageDisplay(new ImageDisplay(this, sandDockManager1, clickNode));
            }
    }

    /// <summary>
    /// Keeps the chart in step with the tabs: switching to an ImageDisplay tab makes its parent
    /// node the highlighted selection. Other document types are ignored.
    /// </summary>
    void sandDockManager1_ActiveTabbedDocumentChanged(object sender, EventArgs e){
        ImageDisplay imageDisplay = sandDockManager1.ActiveTabbedDocument as ImageDisplay;
        if (imageDisplay != null){                          // Highlight and record selection - image display document must have been activated by clicking on output node
            if (selectedNode != null)
                selectedNode.highlight = false;
            selectedNode = imageDisplay.parent;
            selectedNode.highlight = true;
            flowDisplay.Refresh();
        }
    }

    /// <summary>
    /// Converts pointer movement from display pixels to image pixels by dividing by Zoom, and moves
    /// the origin the opposite way so the content follows the pointer. For example, dragging 20
    /// pixels left at zoom 2 adds 10 to origin x. Adding 0.5 before truncating rounds positive
    /// origins.
    /// </summary>
    void ChangePan(Point displayLocation){
        float xPixelOffset = (panOrigin.X - displayLocation.X) / display.Zoom;
        float yPixelOffset = (panOrigin.Y - displayLocation.Y) / display.Zoom;

        int x = (int)(display.DisplayOrigin.x + 0.5 + xPixelOffset);
        int y = (int)(display.DisplayOrigin.y + 0.5 + yPixelOffset);
        display.DisplayOrigin = new Altevan.ImageObjects.Point(x, y);
        display.Refresh();
        panOrigin = displayLocation;
    }

    /// <summary>
    /// Builds a new menu on every call, with help, workflow and template items. It adds an
    /// advanced-options item only on a development computer while that option is still off. Nothing
    /// is shown if parentControl is null.
    /// </summary>
    public void OnRightClick(Control parentControl, MouseEventArgs e){
        if (parentControl != null){
            ContextMenu contextMenu = new ContextMenu();

            MenuItem helpItem = new MenuItem("Help...");
            helpItem.Click += new EventHandler(this.OnHelp);
            contextMenu.MenuItems.Add(helpItem);

            MenuItem saveItem = new MenuItem("Save workflow...");       // Save and load menu items
            saveItem.Click += new EventHandler(this.OnSaveWorkflow);
            contextMenu.MenuItems.Add(saveItem);

            MenuItem loadItem = new MenuItem("Load workflow...");
            loadItem.Click += new EventHandler(this.OnLoadWorkflow);
            contextMenu.MenuItems.Add(loadItem);

            MenuItem saveTemplateItem = new MenuItem("Save as template...");
            saveTemplateItem.Click += new EventHandler(this.OnSaveTemplate);
            contextMenu.MenuItems.Add(saveTemplateItem);

            MenuItem loadTemplateItem = new MenuItem("Load template...");
            loadTemplateItem.Click += new EventHandler(this.OnLoadTemplate);
            contextMenu.MenuItems.Add(loadTemplateItem);

            if (GlobalProperties.RunningOnDevelopmentComputer() && !GlobalProperties.ShowAdvancedOptions){
                MenuItem advancedOptionsItem = new MenuItem("Show advanced options");
                advancedOptionsItem.Checked = GlobalProperties.ShowAdvancedOptions;
                advancedOptionsItem.Click += new EventHandler(this.OnEnableShowAdvancedOptions);
                contextMenu.MenuItems.Add(advancedOptionsItem);
            }
            
            contextMenu.Show(parentControl, e.Location);
        }
    }

    /// <summary>
    /// Turns advanced options on and adds the extra action nodes to the palette. Once the option is
    /// on, OnRightClick stops offering the item.
    /// </summary>
    void OnEnableShowAdvancedOptions(object sender, EventArgs e){
        GlobalProperties.ShowAdvancedOptions = true;
        flowPalette.AddNode(new Node[] {new NullAction(), new Subtract()});
    }

    /// <summary>
    /// Opens the help file at the same keyword-index entry as the welcome image hotspot.
    /// </summary>
    public virtual void OnHelp(object sender, EventArgs e){
        Help.ShowHelp(this, helpProvider1.HelpNamespace, HelpNavigator.KeywordIndex, "introduction");
    }

    /// <summary>
    /// Saves with the true flag, unlike the template save, and then deletes the backup because the
    /// chart now matches a file. A cancelled dialog leaves the backup, so the chart still counts as
    /// unsaved.
    /// </summary>
    public void SaveWorkflow(){
        SaveFileDialog fileDialog = new SaveFileDialog();
        fileDialog.Filter = "Dawn workflow file (*.dawn)|*.dawn";
        fileDialog.Title = "Save as...";
        if (fileDialog.ShowDialog() == DialogResult.OK){
            flowDisplay.SaveWorkflow(fileDialog.FileName, true);
            flowDisplay.DeleteWorkflowBackup();
        }
    }

    public virtual void OnSaveWorkflow(object sender, EventArgs e){
        SaveWorkflow();
    }

    /// <summary>
    /// Templates save the chart with the dialog's description and without imaging data. They leave
    /// the backup in place, so the chart still counts as unsaved afterwards.
    /// </summary>
    public virtual void OnSaveTemplate(object sender, EventArgs e){
        SaveTemplateDialog saveTemplateDialog = new SaveTemplateDialog();
        if (saveTemplateDialog.ShowDialog() == DialogResult.OK){
            string path = saveTemplateDialog.filePath;
            string desc = saveTemplateDialog.description;

            flowDisplay.description = desc;
            flowDisplay.SaveWorkflow(path, false);                      // Don't save imaging data
        }
    }

    /// <summary>
    /// An existing backup counts as unsaved changes and triggers the save prompt first. A null
    /// fileName shows an open dialog, and cancelling that dialog aborts the load after the save
    /// prompt has already been answered.
    /// </summary>
    void LoadWorkflow(string fileName){

        if (flowDisplay.WorkflowBackupExists()){
            DialogResult result = MessageBox.Show("Save workflow before loading a new one?", "The workflow has not been saved", MessageBoxButtons.YesNo);
            if (result == DialogResult.Yes)
                SaveWorkflow();
        }

        if (fileName == null){

            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.Multiselect = false;
            fileDialog.Filter = "Dawn workflow file (*.dawn)|*.dawn|All files (*.*)|*.*";
            fileDialog.Title = "Load...";
            if (fileDialog.ShowDialog() != DialogResult.OK)
                return;
            fileName = fileDialog.FileName;
        }

        // A chart that failed to load is not the file's, so its backup stays.
        if (flowDisplay.LoadWorkflow(fileName, true))
            flowDisplay.DeleteWorkflowBackup();
    }

    public virtual void OnLoadWorkflow(object sender, EventArgs e){
        LoadWorkflow(null);
    }

    /// <summary>
    /// Templates load through the same path as workflows, including the unsaved-changes prompt.
    /// </summary>
    public virtual void OnLoadTemplate(object sender, EventArgs e){
        LoadTemplateDialog loadTemplateDialog = new LoadTemplateDialog();
        if (loadTemplateDialog.ShowDialog() == DialogResult.OK){
            string path = loadTemplateDialog.filePath;
            LoadWorkflow(path);
        }
    }

    /// <summary>
    /// A left click opens help at the introduction entry, and any other button opens the chart menu
    /// over the clicked control.
    /// </summary>
    void HelpButtonMouseClick(object sender, System.Windows.Forms.MouseEventArgs e){
        if (e.Button == MouseButtons.Left)
            Help.ShowHelp(this, helpProvider1.HelpNamespace, HelpNavigator.KeywordIndex, "introduction");
        else
            OnRightClick(sender as Control, e);
    }

    /// <summary>
    /// A right click opens the menu. A left click within 13 pixels of a point that shifts with the
    /// centred image opens help. With integer halving, an 800 by 854 picture box puts that point at
    /// (89 + 200, 126 + 250) = (289, 376).
    /// </summary>
    void WelcomeImageMouseClick(object sender, MouseEventArgs e){
        Control c = sender as Control;
        if (c != null){
            if (e.Button == MouseButtons.Right){
                OnRightClick(c, e);
                return;
            }

            float xMiddle = 89 + (welcomeImage.Size.Width - 400) / 2;
            float yMiddle = 126 + (welcomeImage.Size.Height - 354) / 2;
            float xOffset = e.X - xMiddle;
            float yOffset = e.Y - yMiddle;
            bool hit = Math.Sqrt(xOffset*xOffset + yOffset*yOffset) < 13;       // Distance from image centre

            if (hit) Help.ShowHelp(this, helpProvider1.HelpNamespace, HelpNavigator.KeywordIndex, "introduction");
        }
    }

    void OnKeyDown(object sender, KeyEventArgs e){
        if (e.KeyCode == Keys.Add || e.KeyCode == Keys.I)
            ChangeZoom(1);
        else if (e.KeyCode == Keys.Subtract || e.KeyCode == Keys.O)
            ChangeZoom(-1);
    }

    void OnMouseWheelImage(Display sender, MouseImageEventArgs e){
        // Math.Sign turns any wheel delta into a single step, so each event changes zoom by one
        // factor of 1.05.
        ChangeZoom(Math.Sign(e.Delta));
    }

    /// <summary>
    /// Zoom is multiplied by 1.05 for a positive direction and divided by 1.05 otherwise, including
    /// zero. For example, three steps in from 1.0 give about 1.158, and one step out brings that to
    /// about 1.103.
    /// </summary>
    void ChangeZoom(int zoomDirection){
        display.Zoom*=zoomDirection>0 ? 1.05f : 1.0f/1.05f;
    }

    /// <summary>
    /// An existing backup means unsaved changes, so the user may save. The backup is deleted either
    /// way, so the next start offers no restore.
    /// </summary>
    void OnFormClosing(object sender, FormClosingEventArgs e){
        if (flowDisplay.WorkflowBackupExists()){
            DialogResult result = MessageBox.Show("Save workflow before exiting?", "The workflow has not been saved", MessageBoxButtons.YesNo);
            if (result == DialogResult.Yes)
                SaveWorkflow();
            flowDisplay.DeleteWorkflowBackup();
        }
    }

    /// <summary>
    /// A leftover backup comes from a session that did not pass through the save or close paths
    /// that delete it. The user can restore it, optionally with image data, behind a progress
    /// message, or decline, which deletes the backup.
    /// </summary>
    void OnFormShown(object sender, EventArgs e){
        if (flowDisplay.WorkflowBackupExists()){
            RestoreDialog restoreDialog = new RestoreDialog();
            if (restoreDialog.ShowDialog() == DialogResult.Yes){
                ModelessMessage message = new ModelessMessage("Restoring workflow from backup (this could take some time)...");
                message.Show();
                flowDisplay.RestoreWorkflow(restoreDialog.restoreImageData);
                message.Hide();
            }else
                flowDisplay.DeleteWorkflowBackup();
        }
    }
}

}
