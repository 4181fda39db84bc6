// Stands in for TD.SandDock (a commercial docking library): tabbed documents as tab pages, docked windows under a caption, built on WinForms.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace TD.SandDock
{
	/// <summary>
	/// Opens tabbed documents as pages of a tab control laid over DockSystemContainer (shown while any is open) and tracks the active one.
	/// </summary>
	public class SandDockManager : Component
	{
		TabControl tabs;
		Button closeButton;
		TabbedDocument active;

		public bool AllowKeyboardNavigation { get; set; }
		public Control DockSystemContainer { get; set; }
		public int MaximumDockContainerSize { get; set; }
		public Form OwnerForm { get; set; }
		public Rendering.RendererBase Renderer { get; set; }
		public DockingManager DockingManager { get; set; }

		/// <summary>The document on the selected tab, null when none is open.</summary>
		public TabbedDocument ActiveTabbedDocument
		{
			get { return tabs == null ? null : tabs.SelectedTab?.Tag as TabbedDocument; }
		}

		public event EventHandler ActiveTabbedDocumentChanged;

		internal void Open(TabbedDocument document)
		{
			if (tabs == null)
			{
				tabs = new TabControl { Dock = DockStyle.Fill, ImageList = new ImageList { ColorDepth = ColorDepth.Depth32Bit } };
				tabs.SelectedIndexChanged += delegate { ActiveChanged(); };
				closeButton = new Button { Text = "X", Size = new Size(20, 20), Padding = Padding.Empty, Font = new Font(FontFamily.GenericSansSerif, 7f), Anchor = AnchorStyles.Top | AnchorStyles.Right };
				closeButton.Location = new Point(DockSystemContainer.ClientSize.Width - closeButton.Width - 1, 1);
				closeButton.Click += delegate { ActiveTabbedDocument?.Close(); };
				DockSystemContainer.Controls.Add(tabs);
				DockSystemContainer.Controls.Add(closeButton);
			}
			if (document.page == null)
			{
				document.page = new TabPage(document.Text) { Tag = document };
				document.page.VisibleChanged += document.PageVisibleChanged;
				document.Dock = DockStyle.Fill;
				document.page.Controls.Add(document);
				tabs.TabPages.Add(document.page);
				ShowTabImage(document);
			}
			tabs.Visible = true;
			tabs.BringToFront();
			closeButton.BringToFront();
			tabs.SelectedTab = document.page;
			ActiveChanged();
		}

		internal void Remove(TabbedDocument document)
		{
			TabPage page = document.page;
			if (page == null)
				return;
			document.page = null;
			// A neighbour is brought up first: Mono leaves the next page hidden when the selected one is removed.
			int index = tabs.TabPages.IndexOf(page);
			if (tabs.SelectedTab == page && tabs.TabCount > 1)
				tabs.SelectedIndex = index > 0 ? index - 1 : 1;
			page.Controls.Remove(document);
			tabs.TabPages.Remove(page);
			tabs.ImageList.Images.RemoveByKey("tab" + document.GetHashCode());
			page.Dispose();
			// The container's own content (Form1's welcome picture) shows again once the last tab is gone.
			tabs.Visible = tabs.TabCount > 0;
			ActiveChanged();
		}

		internal void ShowTabImage(TabbedDocument document)
		{
			TabPage page = document.page;
			if (page == null)
				return;
			string key = "tab" + document.GetHashCode();
			tabs.ImageList.Images.RemoveByKey(key);
			if (document.TabImage != null)
				tabs.ImageList.Images.Add(key, document.TabImage);
			page.ImageKey = document.TabImage != null ? key : null;
		}

		void ActiveChanged()
		{
			TabbedDocument document = ActiveTabbedDocument;
			closeButton.Visible = document != null && document.AllowClose;
			if (document == active)
				return;
			active = document;
			ActiveTabbedDocumentChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>Docking behaviour of a manager; the stand-in only records it.</summary>
	public enum DockingManager
	{
		None
	}

	/// <summary>
	/// Base of dockable content: its Manager and the settings the designer gives it.
	/// </summary>
	public class DockControl : ContainerControl
	{
		public SandDockManager Manager { get; set; }
		public bool AllowClose { get; set; } = true;
		public Guid Guid { get; set; }
		public Size FloatingSize { get; set; }
	}

	/// <summary>
	/// A document opened as a tab of its Manager; Text and TabImage show on the tab. Pages not on top are hidden, so their Visible reads false.
	/// </summary>
	public class TabbedDocument : DockControl
	{
		internal TabPage page;
		Image tabImage;

		public Image TabImage
		{
			get { return tabImage; }
			set
			{
				tabImage = value;
				Manager?.ShowTabImage(this);
			}
		}

		public event EventHandler Closed;

		/// <summary>Adds the tab if it is not open yet and brings it to the top.</summary>
		public void Open()
		{
			Visible = true;
			Manager.Open(this);
		}

		public void Activate()
		{
			Open();
		}

		/// <summary>Hides the document (so its contents see VisibleChanged), removes its tab and raises Closed.</summary>
		public void Close()
		{
			Visible = false;
			Manager?.Remove(this);
			Closed?.Invoke(this, EventArgs.Empty);
		}

		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			if (page != null)
				page.Text = Text;
		}

		/// <summary>Mono passes VisibleChanged down only to children that turn visible, so a hidden document tells its own and the documents inside it.</summary>
		internal void PageVisibleChanged(object sender, EventArgs e)
		{
			if (!Visible)
				OnVisibleChanged(e);
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);
			if (!Visible)
				TellHidden(this, e);
		}

		static void TellHidden(Control parent, EventArgs e)
		{
			foreach (Control control in parent.Controls)
			{
				if (control is TabbedDocument document)
					document.OnVisibleChanged(e);
				else
					TellHidden(control, e);
			}
		}
	}

	/// <summary>A tool window; inside a DockContainer its Text is the container's caption.</summary>
	public class DockableWindow : DockControl
	{
		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			if (Parent is DockContainer container)
				container.caption.Text = Text;
		}
	}

	/// <summary>Arguments of a closing document, as ImageDisplay's closing handler names them.</summary>
	public class DockControlClosingEventArgs : EventArgs
	{
	}

	/// <summary>
	/// Holds docked windows under a caption strip that shows the window's Text.
	/// </summary>
	public class DockContainer : ContainerControl
	{
		internal readonly Label caption = new Label { Dock = DockStyle.Top, Height = 20, TextAlign = ContentAlignment.MiddleLeft, BackColor = SystemColors.InactiveCaption, ForeColor = SystemColors.InactiveCaptionText };

		public DockContainer()
		{
			Controls.Add(caption);
		}

		public int ContentSize { get; set; }
		public LayoutSystemBase LayoutSystem { get; set; }
		public SandDockManager Manager { get; set; }

		protected override void OnControlAdded(ControlEventArgs e)
		{
			base.OnControlAdded(e);
			if (e.Control is DockControl)
			{
				e.Control.Dock = DockStyle.Fill;
				e.Control.BringToFront();
				caption.Text = e.Control.Text;
			}
		}
	}

	/// <summary>Layout description for a DockContainer; the stand-in lays out by docking and keeps none of it.</summary>
	public abstract class LayoutSystemBase
	{
	}

	public class SplitLayoutSystem : LayoutSystemBase
	{
		public SplitLayoutSystem(SizeF workingSize, Orientation splitMode, LayoutSystemBase[] layoutSystems)
		{
		}
	}

	public class ControlLayoutSystem : LayoutSystemBase
	{
		public ControlLayoutSystem(SizeF workingSize, DockControl[] controls, DockControl selectedControl)
		{
		}
	}
}

namespace TD.SandDock.Rendering
{
	/// <summary>Drawing style of a manager; the stand-in draws with plain WinForms controls and only holds the choice.</summary>
	public abstract class RendererBase
	{
	}

	public class Office2003Renderer : RendererBase
	{
	}

	public class EverettRenderer : RendererBase
	{
	}
}
