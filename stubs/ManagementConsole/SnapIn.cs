// Stand-in for MMC 3.0's managed API (Microsoft.ManagementConsole.dll): snap-in base classes, registration
// attributes, the image list, the console object and the hooks through which MmcHost plays MMC's part.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("MmcHost")]

namespace Microsoft.ManagementConsole
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class SnapInSettingsAttribute : Attribute
	{
		public SnapInSettingsAttribute(string guid) { Guid = new Guid(guid); }
		public Guid Guid { get; private set; }
		public string DisplayName { get; set; }
		public string Description { get; set; }
		public string Vendor { get; set; }
	}

	/// <summary>Names native resources that only the real MMC reads; kept as metadata.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class SnapInAboutAttribute : Attribute
	{
		public SnapInAboutAttribute(string resourceModule) { }
		public bool ApplicationBaseRelative { get; set; }
		public int DisplayNameId { get; set; }
		public int DescriptionId { get; set; }
		public int VendorId { get; set; }
		public int VersionId { get; set; }
		public int IconId { get; set; }
		public int LargeFolderBitmapId { get; set; }
		public int SmallFolderBitmapId { get; set; }
		public int SmallFolderSelectedBitmapId { get; set; }
		public int FolderBitmapsColorMask { get; set; }
	}

	public abstract class NamespaceSnapInBase
	{
		/// <summary>The snap-in being loaded: nodes created before they are attached take it as theirs.</summary>
		internal static NamespaceSnapInBase Current;

		protected NamespaceSnapInBase()
		{
			Current = this;
			Console = new Advanced.Console();
			SmallImages = new SnapInImageList();
		}

		public Advanced.Console Console { get; private set; }
		public SnapInImageList SmallImages { get; private set; }

		protected virtual void OnInitialize() { }
		protected virtual void OnShutdown(AsyncStatus status) { }

		internal void Initialize() { Current = this; OnInitialize(); }
		internal void Shutdown() { OnShutdown(new AsyncStatus()); }
	}

	/// <summary>A stand-alone snap-in: its RootNode is the top of its tree.</summary>
	public abstract class SnapIn : NamespaceSnapInBase
	{
		private ScopeNode rootNode;
		public ScopeNode RootNode
		{
			get { return rootNode; }
			set { rootNode = value; if (value != null) value.owner = this; }
		}
	}

	/// <summary>Images the snap-in gives the console; index i is the i-th 16x16 image added.</summary>
	public sealed class SnapInImageList
	{
		internal readonly List<Image> Images = new List<Image>();

		public void Add(Icon icon) { Images.Add(new Bitmap(icon.ToBitmap(), 16, 16)); }

		/// <summary>Cuts a strip of square images (height x height) into single images; the strip may be disposed afterwards.</summary>
		public void AddStrip(Image strip)
		{
			int size = strip.Height;
			for (int x = 0; x + size <= strip.Width; x += size)
				Images.Add(((Bitmap)strip).Clone(new Rectangle(x, 0, size, size), PixelFormat.Format32bppArgb));
		}
	}

	/// <summary>Passed through to the snap-in only.</summary>
	public sealed class AsyncStatus { internal AsyncStatus() { } }
	public sealed class SyncStatus { internal SyncStatus() { } }

	/// <summary>
	/// What MMC itself does for the API objects: show dialogs with the console window as owner and select scope
	/// nodes. MmcHost replaces Current with its console; without a host, dialogs simply open.
	/// </summary>
	internal class ConsoleHost
	{
		internal static ConsoleHost Current = new ConsoleHost();

		internal virtual DialogResult ShowDialog(Form form, IWin32Window owner) { return form.ShowDialog(owner); }
		internal virtual DialogResult ShowDialog(CommonDialog dialog, IWin32Window owner) { return dialog.ShowDialog(owner); }
		internal virtual DialogResult ShowDialog(Advanced.MessageBoxParameters p, IWin32Window owner)
		{
			return MessageBox.Show(owner, p.Text, p.Caption, p.Buttons, p.Icon, p.DefaultButton);
		}
		internal virtual IWin32Window Owner { get { return null; } }
		internal virtual void SelectScopeNode(ScopeNode node) { }
	}
}

namespace Microsoft.ManagementConsole.Advanced
{
	/// <summary>The console as seen by a snap-in: modal dialogs owned by the console window.</summary>
	public sealed class Console
	{
		internal Console() { }
		public DialogResult ShowDialog(Form form) { return ConsoleHost.Current.ShowDialog(form, ConsoleHost.Current.Owner); }
		public DialogResult ShowDialog(CommonDialog dialog) { return ConsoleHost.Current.ShowDialog(dialog, ConsoleHost.Current.Owner); }
		public DialogResult ShowDialog(MessageBoxParameters parameters) { return ConsoleHost.Current.ShowDialog(parameters, ConsoleHost.Current.Owner); }
	}

	public sealed class MessageBoxParameters
	{
		public MessageBoxParameters() { Buttons = MessageBoxButtons.OK; Text = ""; Caption = ""; }
		public MessageBoxButtons Buttons { get; set; }
		public string Caption { get; set; }
		public MessageBoxIcon Icon { get; set; }
		public string Text { get; set; }
		public MessageBoxDefaultButton DefaultButton { get; set; }
	}

	/// <summary>A snap-in that adds nodes under another snap-in's node (the primary node).</summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class ExtendsNodeTypeAttribute : Attribute
	{
		public ExtendsNodeTypeAttribute(string nodeType) { NodeType = new Guid(nodeType); }
		public Guid NodeType { get; private set; }
	}

	public abstract class NamespaceExtension : NamespaceSnapInBase
	{
		/// <summary>The primary node exists from the constructor on, so the subclass can register shared data there.</summary>
		protected NamespaceExtension() { PrimaryNode = new PrimaryScopeNode(this); }

		public PrimaryScopeNode PrimaryNode { get; private set; }

		protected virtual void OnSharedDataChanged(SharedDataItem item) { }
		internal void SharedDataChanged(SharedDataItem item) { OnSharedDataChanged(item); }
	}

	/// <summary>The node of the primary snap-in being extended; its SharedData reads what the primary publishes.</summary>
	public sealed class PrimaryScopeNode : ScopeNode
	{
		internal PrimaryScopeNode(NamespaceExtension snapIn) { owner = snapIn; SharedData = new SharedData(); }
		public new SharedData SharedData { get; private set; }
		public Guid NodeType { get; internal set; }
	}

	/// <summary>Thrown by SharedDataItem.GetData when the primary snap-in fails to deliver the data.</summary>
	public class PrimarySnapInDataException : Exception
	{
		public PrimarySnapInDataException(string message) : base(message) { }
	}
}
