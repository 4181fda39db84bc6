using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Dawn;
using Xunit;
using static Dawn.Tests.Kit;
using Point = System.Drawing.Point;

namespace Dawn.Tests
{
    /// <summary>
    /// The workflow chart as a user works it: mouse, keys and drops go into the canvas Display and reach Form1's own
    /// handlers; message boxes and Dawn's dialogs are answered by a timer, as a user would click them.
    /// </summary>
    public class WorkflowTests : IDisposable
    {
        readonly Form1 form;
        readonly string folder = Path.Combine(Path.GetTempPath(), "DawnWorkflowTests" + Guid.NewGuid().ToString("N"));
        readonly Answerer answerer = new Answerer();

        public WorkflowTests()
        {
            // Application.Run gives Dawn's thread this context; the click on a data node relies on it.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Directory.CreateDirectory(GlobalProperties.imageDataFolder);
            Directory.CreateDirectory(folder);
            form = new Form1();
            form.flowDisplay.DeleteWorkflowBackup();
            form.Show();
            Application.DoEvents();
        }

        public void Dispose()
        {
            answerer.Dispose();
            form.flowDisplay.DeleteWorkflowBackup();
            form.Dispose();
            Directory.Delete(folder, true);
        }

        // Raises a mouse event (OnMouseDown, OnMouseMove, ...) on the canvas at a client point, as the window system does.
        void Mouse(string handler, MouseButtons button, Point at, int delta = 0)
        {
            Call(form.display, handler, new MouseEventArgs(button, 1, at.X, at.Y, delta));
        }

        void Click(Point at)
        {
            Mouse("OnMouseDown", MouseButtons.Left, at);
            Mouse("OnMouseUp", MouseButtons.Left, at);
            Mouse("OnMouseClick", MouseButtons.Left, at);
        }

        // Presses the left button on a point, moves in steps to another and lets go there.
        void Drag(Point from, Point to)
        {
            Mouse("OnMouseDown", MouseButtons.Left, from);
            for (int i = 1; i <= 4; i++)
                Mouse("OnMouseMove", MouseButtons.Left, new Point(from.X + (to.X - from.X) * i / 4, from.Y + (to.Y - from.Y) * i / 4));
            Mouse("OnMouseUp", MouseButtons.Left, to);
        }

        // Raises a drag event (OnDragOver, OnDragDrop) on the canvas with data held over a client point; returns the effect set.
        DragDropEffects Dragged(string handler, IDataObject data, Point at)
        {
            Point screen = form.display.PointToScreen(at);
            DragEventArgs args = new DragEventArgs(data, 0, screen.X, screen.Y, DragDropEffects.Copy, DragDropEffects.Copy);
            Call(form.display, handler, args);
            return args.Effect;
        }

        void DropFiles(Point at, params string[] files) => Dragged("OnDragDrop", new DataObject(DataFormats.FileDrop, files), at);

        // Drops palette action number id (Align 0, Combine 1, Subtract 3, Divide 4) as the palette's drag carries it.
        void DropAction(string id, Point at) => Dragged("OnDragDrop", new DataObject(DataFormats.Text, id), at);

        List<DataNode> Roots => form.flowDisplay.rootNodes.Cast<DataNode>().ToList();

        // Subtract dropped on empty canvas, then Combine dropped on Subtract's output node; returns Combine's output.
        DataNode SubtractFeedingCombine()
        {
            DropAction("3", new Point(60, 300));
            DataNode subtracted = (DataNode)Roots[0].OutputNode.OutputNode;
            DropAction("1", subtracted.GetCentre());
            return (DataNode)subtracted.OutputNode.OutputNode;
        }

        string WriteFrame(string name)
        {
            string file = Path.Combine(folder, name + ".fit");
            FitsTests.WriteFits(file, 6, 4, (x, row) => 100 * row + x);
            return file;
        }

        void Pump(Func<bool> until)
        {
            for (int i = 0; i < 300 && !until(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // Each node of the chart as "type name [inputs] -> output ~actual", by position in the chart's node list.
        List<string> Chart()
        {
            List<Node> nodes = (List<Node>)Get(form.flowDisplay, "nodeList");
            return nodes.Select(n => string.Format("{0} {1} [{2}] -> {3} ~{4}", n.GetType().Name, n is DataNode ? n.Name : "",
                string.Join(",", n.InputNodes.Select(i => nodes.IndexOf(i))), nodes.IndexOf(n.OutputNode),
                n is DataNode && ((DataNode)n).isVirtual ? nodes.IndexOf(((DataNode)n).actualNode) : -1)).ToList();
        }

        [Fact]
        public void PaletteActionsDropOnEmptyCanvasAndOnAnOutputNode()
        {
            Assert.Equal(DragDropEffects.Copy, Dragged("OnDragOver", new DataObject(DataFormats.Text, "3"), new Point(60, 300)));
            DropAction("3", new Point(60, 300));
            Assert.Equal(new[] { "Master dark", "Light frames" }, Roots.Select(n => n.Name));
            ActionNode subtract = (ActionNode)Roots[0].OutputNode;
            Assert.IsType<Subtract>(subtract);
            Assert.Same(subtract, Roots[1].OutputNode);
            DataNode subtracted = (DataNode)subtract.OutputNode;
            Assert.Equal("Subtract", subtracted.Name);
            // Roots on a row 70 apart; each step down sits 50 below and centred between its inputs.
            Assert.Equal(new[] { new Point(50, 50), new Point(120, 50), new Point(85, 100), new Point(85, 150) },
                new Node[] { Roots[0], Roots[1], subtract, subtracted }.Select(n => n.GetLocation()));
            Assert.True(form.flowDisplay.WorkflowBackupExists());

            // A palette action may go only onto a data node with no output.
            Assert.Equal(DragDropEffects.None, Dragged("OnDragOver", new DataObject(DataFormats.Text, "1"), subtract.GetCentre()));
            Assert.Equal(DragDropEffects.None, Dragged("OnDragOver", new DataObject(DataFormats.Text, "1"), Roots[0].GetCentre()));
            Assert.Equal(DragDropEffects.Copy, Dragged("OnDragOver", new DataObject(DataFormats.Text, "1"), subtracted.GetCentre()));
            DropAction("1", subtracted.GetCentre());
            Assert.IsType<Combine>(subtracted.OutputNode);
            Assert.Equal("Combine", subtracted.OutputNode.OutputNode.Name);
            Assert.Equal(new Point(85, 250), subtracted.OutputNode.OutputNode.GetLocation());
            Assert.Equal(2, Roots.Count);
        }

        [Fact]
        public void FilesDropOnSourceNodesAndWorkflowFilesOnEmptyCanvas()
        {
            DataNode combined = SubtractFeedingCombine();
            string light = WriteFrame("light1");
            // Files may go onto a source node only.
            Assert.Equal(DragDropEffects.Copy, Dragged("OnDragOver", new DataObject(DataFormats.FileDrop, new[] { light }), Roots[1].GetCentre()));
            Assert.Equal(DragDropEffects.None, Dragged("OnDragOver", new DataObject(DataFormats.FileDrop, new[] { light }), combined.GetCentre()));
            DropFiles(Roots[1].GetCentre(), light);
            Assert.Equal("light1", Roots[1].frameList.Single().name);
            Assert.Equal(new[] { light }, Roots[1].fileNames);

            foreach (Node target in new Node[] { Roots[0].OutputNode, combined })
                DropFiles(target.GetCentre(), light);
            Assert.Equal(new[] { "Illegal target for file load", "Illegal target for file load" }, answerer.Messages);

            string workflow = Path.Combine(folder, "chart.dawn");
            form.flowDisplay.SaveWorkflow(workflow, true);
            List<string> saved = Chart();
            DropFiles(new Point(300, 500), workflow, light);
            Assert.Equal("Only one workflow file can be loaded at once", answerer.Messages.Last());
            DropAction("0", new Point(300, 500));
            // The unsaved Align is offered for saving (answered No), then the file replaces the chart and its files reload.
            DropFiles(new Point(300, 500), workflow);
            Assert.Equal("Save workflow before loading a new one?", answerer.Messages.Last());
            Assert.Equal(saved, Chart());
            Assert.Equal("light1", Roots[1].frameList.Single().name);
        }

        [Fact]
        public void ClickOnADataNodeHighlightsItAndOpensOrActivatesItsImages()
        {
            SubtractFeedingCombine();
            DropFiles(Roots[1].GetCentre(), WriteFrame("light1"), WriteFrame("light2"));
            DropFiles(Roots[0].GetCentre(), WriteFrame("dark1"));
            TD.SandDock.SandDockManager documents = (TD.SandDock.SandDockManager)Get(form, "sandDockManager1");
            Click(Roots[1].GetCentre());
            Pump(() => Roots[1].GetImageDisplay() != null);
            ImageDisplay lights = Roots[1].GetImageDisplay();
            Assert.Equal("Light frames", lights.Text);
            Assert.True(Roots[1].highlight);
            Assert.Same(Roots[1], Form1.selectedNode);

            Click(Roots[0].GetCentre());
            Pump(() => Roots[0].GetImageDisplay() != null);
            Assert.Same(Roots[0].GetImageDisplay(), documents.ActiveTabbedDocument);
            Assert.False(Roots[1].highlight);
            // A second click on a node reuses its document; a node without frames is highlighted but opens nothing.
            Click(Roots[1].GetCentre());
            Pump(() => documents.ActiveTabbedDocument == lights);
            Assert.Same(lights, Roots[1].GetImageDisplay());
            DropAction("0", new Point(300, 300));
            Click(Roots[2].GetCentre());
            Pump(() => Roots[2].highlight && form.Cursor == Cursors.Default);
            Assert.Null(Roots[2].GetImageDisplay());
            Assert.Same(lights, documents.ActiveTabbedDocument);
        }

        [Fact]
        public void DraggingRootsReordersThemAndAnOrderThatSplitsAFlowIsUndone()
        {
            SubtractFeedingCombine();
            DropAction("4", new Point(400, 300));
            Assert.Equal(new[] { "Master dark", "Light frames", "Master flat", "Light frames" }, Roots.Select(n => n.Name));
            List<DataNode> before = Roots;
            Drag(before[0].GetCentre(), new Point(160, 60));
            Assert.Equal(new[] { before[1], before[0], before[2], before[3] }, Roots);
            Assert.Equal(new Point(120, 50), before[0].GetLocation());
            Assert.True(form.flowDisplay.FlowLayoutIsValid());

            // Between Divide's two roots, Master dark would split both flows: the drag is undone.
            Drag(before[0].GetCentre(), new Point(240, 60));
            Assert.Equal(new[] { before[1], before[0], before[2], before[3] }, Roots);
            form.flowDisplay.SetRootNodes(new List<Node> { before[1], before[2], before[0], before[3] });
            Assert.False(form.flowDisplay.FlowLayoutIsValid());
            form.flowDisplay.SetRootNodes(new List<Node> { before[1], before[0], before[2], before[3] });

            // Dragging an action moves its branch; letting go left of Subtract's roots puts Divide's roots first.
            // On a panned canvas a small drag moves the branch by the mouse's step alone and keeps the order.
            form.display.DisplayOrigin = new Altevan.ImageObjects.Point(-100, -100);
            Node divide = before[2].OutputNode;
            Point onDivide = new Point(divide.GetCentre().X + 100, divide.GetCentre().Y + 100);
            Drag(onDivide, new Point(onDivide.X - 10, onDivide.Y));
            Assert.Equal(new[] { before[1], before[0], before[2], before[3] }, Roots);
            onDivide = new Point(divide.GetCentre().X + 100, divide.GetCentre().Y + 100);
            Drag(onDivide, new Point(100, onDivide.Y));
            Assert.Equal(new[] { before[2], before[3], before[1], before[0] }, Roots);
        }

        [Fact]
        public void AnOrderThatSplitsAFlowAboveAFirstInputIsUndoneAndAnUnattachedFirstInputIsLaidOut()
        {
            // Subtract fed by Subtract, then Divide fed by that: each new root goes first, so the roots are Divide's light frames,
            // the second Subtract's, then the first Subtract's master dark and light frames.
            DropAction("3", new Point(60, 300));
            DataNode subtracted = (DataNode)Roots[0].OutputNode.OutputNode;
            DropAction("3", subtracted.GetCentre());
            DropAction("4", subtracted.OutputNode.OutputNode.GetCentre());
            List<DataNode> before = Roots;
            Assert.Equal(new[] { "Light frames", "Light frames", "Master dark", "Light frames" }, before.Select(n => n.Name));
            Assert.Same(subtracted.OutputNode, before[1].OutputNode);
            // The second Subtract's light frames between the first Subtract's roots would split that flow: the drag is undone.
            Drag(before[1].GetCentre(), new Point((before[2].GetCentre().X + before[3].GetCentre().X) / 2, 60));
            Assert.Equal(before, Roots);

            // An action whose first slot is empty is placed under the inputs it has.
            Subtract subtract = new Subtract();
            DataNode light = new DataNode("Light frames");
            light.AddInputNode(null);
            subtract.SetInputNode(light, 1);
            form.flowDisplay.AddRootNode(light, new System.Drawing.PointF(600, 60));
            form.flowDisplay.LayoutFlowchart();
            Assert.Equal(new Point(light.GetLocation().X, light.GetLocation().Y + 50), subtract.GetLocation());
        }

        [Fact]
        public void InputsAreCountedAsAttachedAndARemovedOneFreesItsSlot()
        {
            Subtract subtract = new Subtract();
            DataNode dark = subtract.AddInputNode();
            Assert.Equal(1, subtract.NumberOfAttachedInputs());
            DataNode light = subtract.AddInputNode();
            subtract.RemoveInputNode(dark);
            Assert.Null(dark.OutputNode);
            Assert.Equal(new[] { null, light }, subtract.InputNodes);
            Assert.Equal(1, subtract.NumberOfAttachedInputs());
            subtract.SetInputNode(dark, 0);
            Assert.Equal(new[] { dark, light }, subtract.InputNodes);
            Assert.Same(subtract, dark.OutputNode);
        }

        [Fact]
        public void AWorkflowNodeWithNoInputsSavesAndLoadsBack()
        {
            string file = Path.Combine(folder, "loose.dawn");
            PersistenceManager.SerializeNodeList(new List<Node> { new DataNode("Loose"), new Subtract() }, file, true);
            Assert.Contains("<inputs />", System.IO.File.ReadAllText(file));
            List<Node> loaded = PersistenceManager.DeserializeNodeList(file, true);
            Assert.Equal(new[] { "Loose", "Subtract" }, loaded.Select(n => n.Name));
            Assert.All(loaded, n => Assert.Empty(n.InputNodes));
            Assert.Empty(answerer.Messages);
        }

        [Fact]
        public void OutputNodesPullOffAndJoinAndRootsBecomeVirtualAndBack()
        {
            DataNode combined = SubtractFeedingCombine();
            ActionNode combine = (ActionNode)combined.InputNodes[0];
            DataNode subtracted = (DataNode)combine.InputNodes[0];
            // Pulled off, the output keeps its place; a new root of the same name feeds Combine.
            Drag(subtracted.GetCentre(), new Point(300, 170));
            DataNode pulled = Roots[2];
            Assert.Equal("Subtract", pulled.Name);
            Assert.Same(pulled, combine.InputNodes[0]);
            Assert.Null(subtracted.OutputNode);
            Assert.Equal(new Point(85, 150), subtracted.GetLocation());

            // Let go on a data node with no output, the pulled node hands its link to that node and goes.
            Drag(pulled.GetCentre(), subtracted.GetCentre());
            Assert.Equal(2, Roots.Count);
            Assert.Same(subtracted, combine.InputNodes[0]);
            Assert.Same(combine, subtracted.OutputNode);

            // A root let go on a data node that has an output becomes a virtual of it, named after it.
            DropAction("0", new Point(300, 300));
            DataNode input = Roots[2];
            Drag(input.GetCentre(), Roots[1].GetCentre());
            Assert.True(input.isVirtual);
            Assert.Same(Roots[1], input.actualNode);
            Assert.Equal("Light frames", input.Name);
            Assert.Equal(new[] { input }, Roots[1].virtualNodes);
            Assert.Equal(Roots[1].GetLocation().Y, input.GetLocation().Y);
            // Pulled away again it is an ordinary source node.
            Drag(input.GetCentre(), new Point(input.GetCentre().X + 60, 300));
            Assert.False(input.isVirtual);
            Assert.Empty(Roots[1].virtualNodes);
        }

        [Fact]
        public void PanningAndZoomingTheCanvas()
        {
            Mouse("OnMouseDown", MouseButtons.Left, new Point(300, 600));
            Mouse("OnMouseMove", MouseButtons.Left, new Point(290, 590));
            Mouse("OnMouseMove", MouseButtons.Left, new Point(280, 595));
            Mouse("OnMouseUp", MouseButtons.Left, new Point(280, 595));
            Assert.Equal(20, form.display.DisplayOrigin.x);
            Assert.Equal(5, form.display.DisplayOrigin.y);

            Mouse("OnMouseWheel", MouseButtons.None, new Point(300, 600), 120);
            Assert.Equal(1.05f, form.display.Zoom, 4);
            foreach (Keys key in new[] { Keys.Add, Keys.I, Keys.Subtract, Keys.O, Keys.O })
                Call(form.display, "OnKeyDown", new KeyEventArgs(key));
            Mouse("OnMouseWheel", MouseButtons.None, new Point(300, 600), -360);
            Assert.Equal(1 / 1.05f, form.display.Zoom, 4);
        }

        [Fact]
        public void HoveringOverANodeWithAnErrorShowsTheError()
        {
            SubtractFeedingCombine();
            Roots[1].ShowErrorMessage("Problem loading FITS files");
            Mouse("OnMouseMove", MouseButtons.None, Roots[1].GetCentre());
            System.Windows.Forms.Label shown = form.display.Controls.OfType<System.Windows.Forms.Label>().Single();
            Assert.Equal("  Problem loading FITS files", shown.Text);
            // 25 image pixels right of the node.
            Assert.Equal(new Point(145, 50), shown.Location);
            Mouse("OnMouseMove", MouseButtons.None, Roots[0].GetCentre());
            Assert.Empty(form.display.Controls.OfType<System.Windows.Forms.Label>());
        }

        [Fact]
        public void EditedLabelsRenameTheNodeItsVirtualsTabAndFrames()
        {
            SubtractFeedingCombine();
            DataNode light = Roots[1];
            DropFiles(light.GetCentre(), WriteFrame("light1"), WriteFrame("light2"));
            DropAction("0", new Point(300, 300));
            Drag(Roots[2].GetCentre(), light.GetCentre());
            Click(light.GetCentre());
            Pump(() => light.GetImageDisplay() != null);
            form.flowDisplay.Refresh();

            // A click on the label opens a text box over it; Return finishes the edit.
            Point onLabel = new Point(light.GetCentre().X, light.GetCentre().Y + 18);
            Click(onLabel);
            TextBox box = form.display.Controls.OfType<TextBox>().Single();
            Assert.Equal("Light frames", box.Text);
            box.Text = "Lights";
            Call(box, "OnKeyDown", new KeyEventArgs(Keys.Return));
            Assert.Empty(form.display.Controls.OfType<TextBox>());
            Assert.Equal(new[] { "Lights", "Lights" }, new[] { light.Name, Roots[2].Name });
            Assert.Equal("Lights", light.GetImageDisplay().Text);
            Assert.Equal(new[] { "Lights1", "Lights2" }, light.frameList.Select(f => f.name));

            // A double click edits too; a press elsewhere finishes that edit.
            form.flowDisplay.Refresh();
            Mouse("OnMouseDoubleClick", MouseButtons.Left, onLabel);
            form.display.Controls.OfType<TextBox>().Single().Text = "Light";
            Mouse("OnMouseDown", MouseButtons.Left, new Point(300, 600));
            Assert.Equal("Light", light.Name);
        }

        static string[] Items(Node node) => node.RightClickMenu().MenuItems.Cast<MenuItem>().Select(m => m.Text + (m.Enabled ? "" : " (off)")).ToArray();

        [Fact]
        public void NodeMenusAndDeletingActions()
        {
            DataNode combined = SubtractFeedingCombine();
            ActionNode subtract = (ActionNode)Roots[0].OutputNode;
            Assert.Equal(new[] { "Help...", "-", "Load..." }, Items(Roots[0]));
            Assert.Equal(new[] { "Help...", "-", "Save... (off)" }, Items(combined));
            Assert.Equal(new[] { "Help...", "-", "Delete" }, Items(subtract));

            // With one input the action is spliced out: Subtract's output now feeds Align.
            DropAction("0", combined.GetCentre());
            ActionNode align = (ActionNode)combined.OutputNode;
            ActionNode combine = (ActionNode)combined.InputNodes[0];
            Item(combine, "Delete").PerformClick();
            DataNode subtracted = (DataNode)subtract.OutputNode;
            Assert.Same(align, subtracted.OutputNode);
            Assert.Same(subtracted, align.InputNodes[0]);
            Assert.Equal(6, Chart().Count);

            // With two, its source nodes go and its output stays as a root that still feeds Align.
            Item(subtract, "Delete").PerformClick();
            Assert.Equal(new[] { subtracted }, Roots);
            Assert.Equal(new[] { "DataNode Subtract [-1] -> 2 ~-1", "DataNode Align [2] -> -1 ~-1", "Align  [0] -> 1 ~-1" }, Chart());
            Assert.Empty(answerer.Messages);
        }

        [Fact]
        public void WorkflowSavedClearedAndLoadedBackIsTheSameChart()
        {
            DataNode combined = SubtractFeedingCombine();
            DropFiles(Roots[0].GetCentre(), WriteFrame("dark1"));
            DropAction("0", new Point(300, 300));
            Drag(Roots[2].GetCentre(), Roots[1].GetCentre());
            form.flowDisplay.description = "darks then stack";
            form.display.Zoom = 1.5f;
            form.splitContainer1.SplitterDistance = 350;
            string file = Path.Combine(folder, "chart.dawn");
            form.flowDisplay.SaveWorkflow(file, true);
            List<string> saved = Chart();
            // The virtual node names its actual node by index; the actual is marked as shared.
            string actual = saved.Single(s => !s.EndsWith("~-1")).Split('~')[1];
            Assert.Contains("index=\"" + actual + "\" share=\"source\"", System.IO.File.ReadAllText(file));
            Assert.Contains("share=\"reference\" source=\"" + actual + "\"", System.IO.File.ReadAllText(file));
            Assert.Contains("<string>" + Path.Combine(folder, "dark1.fit") + "</string>", System.IO.File.ReadAllText(file));

            // Cleared through the node menus, as a user would.
            foreach (ActionNode action in new[] { combined.InputNodes[0], Roots[2].OutputNode, Roots[0].OutputNode }.Cast<ActionNode>())
                action.OnDelete(null, EventArgs.Empty);
            Assert.Empty(Chart());
            form.flowDisplay.description = "";
            form.display.Zoom = 1;
            form.splitContainer1.SplitterDistance = 392;

            form.flowDisplay.LoadWorkflow(file, true);
            Assert.Equal(saved, Chart());
            Assert.Equal("darks then stack", form.flowDisplay.description);
            Assert.Equal(1.5f, form.display.Zoom);
            Assert.Equal(350, form.splitContainer1.SplitterDistance);
            Assert.Equal("dark1", Roots[0].frameList.Single().name);
            Assert.Same(Roots[1], Roots[2].actualNode);
            Assert.Empty(answerer.Messages);
        }

        [Fact]
        public void OlderWorkflowFilesAreRefusedAndAlteredOnesWarned()
        {
            SubtractFeedingCombine();
            string file = Path.Combine(folder, "chart.dawn");
            form.flowDisplay.SaveWorkflow(file, true);
            List<string> saved = Chart();
            string text = System.IO.File.ReadAllText(file);

            System.IO.File.WriteAllText(file, text.Replace("B3.0.7", "B2.9.9"));
            form.flowDisplay.LoadWorkflow(file, true);
            Assert.Equal(new[] { "Invalid checksum", "Error loading workflow file" }, answerer.Messages);

            // A changed file still loads, after the warning.
            System.IO.File.WriteAllText(file, text.Replace("<description />", "<description>edited</description>"));
            DropAction("0", new Point(300, 300));
            form.flowDisplay.LoadWorkflow(file, true);
            Assert.Equal("Invalid checksum", answerer.Messages[2]);
            Assert.Equal(saved, Chart());
            Assert.Equal("edited", form.flowDisplay.description);
        }

        [Fact]
        public void TemplatesSaveAndLoadThroughTheirDialogs()
        {
            string name = "WorkflowTests" + Guid.NewGuid().ToString("N");
            string path = Path.Combine(TemplateFileHandling.userTemplateFolder, name + ".dawn");
            try
            {
                SubtractFeedingCombine();
                DropFiles(Roots[0].GetCentre(), WriteFrame("dark1"));
                List<string> saved = Chart();
                answerer.Reply = dialog =>
                {
                    TextBox[] boxes = dialog.Controls.OfType<TextBox>().ToArray();
                    boxes[0].Text = name;
                    boxes[1].Text = "Subtract a dark, then combine";
                    ((Button)dialog.AcceptButton).PerformClick();
                };
                form.OnSaveTemplate(null, EventArgs.Empty);
                Assert.Equal("Subtract a dark, then combine", TemplateFileHandling.GetDescription(path));
                Assert.DoesNotContain("dark1", System.IO.File.ReadAllText(path));

                DropAction("0", new Point(300, 300));
                // The dialog makes a missing template folder (an empty one is taken away here to show it).
                if (Directory.Exists(TemplateFileHandling.commonTemplateFolder) && !Directory.EnumerateFileSystemEntries(TemplateFileHandling.commonTemplateFolder).Any())
                    Directory.Delete(TemplateFileHandling.commonTemplateFolder);
                string shown = null;
                answerer.Reply = dialog =>
                {
                    ListBox list = dialog.Controls.OfType<ListBox>().Single();
                    list.SelectedIndex = list.Items.IndexOf(name);
                    shown = dialog.Controls.OfType<TextBox>().Single().Text;
                    ((Button)dialog.AcceptButton).PerformClick();
                };
                form.OnLoadTemplate(null, EventArgs.Empty);
                Assert.Equal("Subtract a dark, then combine", shown);
                Assert.Equal(saved, Chart());
                Assert.Empty(Roots[0].frameList);
                Assert.True(Directory.Exists(TemplateFileHandling.commonTemplateFolder));
            }
            finally
            {
                System.IO.File.Delete(path);
            }
        }

        [Fact]
        public void UserTemplatesMaskCommonOnesOfTheSameName()
        {
            string id = "WorkflowTests" + Guid.NewGuid().ToString("N");
            string[] files = { Path.Combine(TemplateFileHandling.userTemplateFolder, id + "b.dawn"),
                Path.Combine(TemplateFileHandling.commonTemplateFolder, id + "B.dawn"), Path.Combine(TemplateFileHandling.commonTemplateFolder, id + "a.dawn") };
            Directory.CreateDirectory(TemplateFileHandling.userTemplateFolder);
            Directory.CreateDirectory(TemplateFileHandling.commonTemplateFolder);
            try
            {
                foreach (string file in files)
                    System.IO.File.WriteAllText(file, "<WorkflowInfo><description /></WorkflowInfo>");
                TemplateFileHandling.GetTemplateLists(out List<string> paths, out List<string> names);
                Assert.Equal(new[] { files[2], files[0] }, paths.Where(p => Path.GetFileName(p).StartsWith(id)));
                Assert.Equal(new[] { id + "a", id + "b" }, names.Where(n => n.StartsWith(id)));
            }
            finally
            {
                foreach (string file in files)
                    System.IO.File.Delete(file);
            }
        }

        [Fact]
        public void ALeftoverBackupIsOfferedAtStartAndTheExitAsksToSave()
        {
            // This window's chart is left unsaved, as by a crash: the next start offers it.
            DropAction("3", new Point(60, 300));
            Assert.True(form.flowDisplay.WorkflowBackupExists());
            answerer.Reply = dialog => ((Button)dialog.AcceptButton).PerformClick();
            using (Form1 next = new Form1())
            {
                next.Show();
                Pump(() => next.flowDisplay.rootNodes.Count > 0);
                Assert.IsType<RestoreDialog>(answerer.Answered.Single());
                Assert.Equal(new[] { "Master dark", "Light frames" }, next.flowDisplay.rootNodes.Select(n => n.Name));
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is ModelessMessage && f.Visible);
                // Closing with the backup present asks to save; No drops the backup.
                next.Close();
                Assert.Equal("Save workflow before exiting?", answerer.Messages.Single());
                Assert.False(next.flowDisplay.WorkflowBackupExists());
            }

            // Declined at start, the backup is deleted.
            form.flowDisplay.BackupWorkflow();
            answerer.Reply = dialog => ((Button)dialog.CancelButton).PerformClick();
            using (Form1 next = new Form1())
            {
                next.Show();
                Pump(() => answerer.Answered.Count > 1);
                Application.DoEvents();
                Assert.Empty(next.flowDisplay.rootNodes);
                Assert.False(next.flowDisplay.WorkflowBackupExists());
            }
        }
    }
}
