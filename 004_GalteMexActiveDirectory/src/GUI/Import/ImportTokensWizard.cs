/*
 * A dialog that runs a step-by-step import of tokens from a file into a directory container. Each
 * wizard page holds one user control implementing IImportWizardPage. Going forward, the current
 * page's OnNext returns the type of the next page's control, and that type is mapped to a page
 * index. Going back, the index recorded on the way in is used. One Importer is shared by all
 * pages, and a page may replace it. The last page has no such control and only shows the closing
 * text.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using CristiPotlog.Controls;
using GalteMex.ActiveDirectory.Library;
using log4net;

namespace GalteMex.ActiveDirectory.GUI.Import
{
	public class ImportTokensWizard : Form
	{
		private Importer _importer;
		/// <summary>
		/// For each page index, the index of the page the user came from, so that Back retraces a
		/// path that may have skipped pages.
		/// </summary>
		private readonly int[] _previousPages;
		private readonly GalteMexPartition _partition;

		private IContainer components;
		private Wizard wizard1;
		private WizardPage pageChooseFilename;
		private ChooseFile chooseFile1;
		private WizardPage pageChooseContainer;
		private ChooseTargetContainer chooseTargetContainer1;
		private WizardPage pageProgress;
		private Progress progress1;
		private WizardPage pageResults;
		private Results results1;
		private WizardPage pageProgramYubikeys;
		private WizardPage pageImportOnline;
		private OnlineUnavailable onlineUnavailable1;
		private ProgramYubikeys programYubikeys1;
		private WizardPage pageConfigureYubikeys;
		private YubikeySettings yubikeySettings1;
		private WizardPage pageFinished;
		private PictureBox pictureBox1;
		private Label label1;
		private TextBox lblThanks;
		private WizardPage pageDeleteDemo;
		private RemoveDemoTokens removeDemoTokens1;

        private static readonly ILog log =
		    LogManager.GetLogger(typeof(ImportTokensWizard));

		public ImportTokensWizard(TokensContainer defaultContainer)
		{
		    log.DebugFormat("ImportTokensWizard defaultContainer={0}", defaultContainer.BaseDN);

			_partition = defaultContainer.Partition;
			InitializeComponent();

			_importer = new ImportFromFile();
			_importer.PageAfterChooseTargetContainer = typeof(ChooseFile);
			_importer.TargetContainer = defaultContainer;
            log.DebugFormat(" importer.TargetContainer={0}", _importer.TargetContainer.BaseDN);

			// The wizard's AfterSwitchPages never fires for the starting page, so the first page
			// is opened here by hand.
			GetPageControl(pageChooseFilename).OnOpened(_importer, _partition);

			// This runs after InitializeComponent, because Pages is filled there.
			_previousPages = new int[wizard1.Pages.Count];
		}

		public Importer Importer
		{
			get
			{
				return _importer;
			}
		}

		/// <summary>
		/// Returns the first child control that implements IImportWizardPage, and throws if the
		/// page has none, as the finished page does.
		/// </summary>
		private IImportWizardPage GetPageControl(WizardPage wizardPage)
		{
			foreach (Control control in wizardPage.Controls)
			{
				var importWizardPage = control as IImportWizardPage;
				if (importWizardPage != null)
				{
					return importWizardPage;
				}
			}

			throw new Exception("No page UserControl found for wizard page " + (wizardPage.Description ?? ""));
		}

		private int GetIndexWithPageType(Type pageType)
		{
			int? result = null;

			// The loop stops before the last page, because that page holds no IImportWizardPage
			// control and would make GetPageControl throw. A control type found on two pages
			// throws rather than picking one.
			for (int i = 0; i < wizard1.Pages.Count - 1; i++)
			{
				var importWizardPage = GetPageControl(wizard1.Pages[i]);
				if (importWizardPage.GetType() == pageType)
				{
					if (result == null)
					{
						result = i;
					}
					else
					{
						throw new Exception("Multiple pages with control " + pageType.Name);
					}
				}
			}

			if (result != null)
			{
				return (int)result;
			}

			throw new Exception("Failed to find page with control " + pageType.Name);
		}

		private void wizard1_BeforeSwitchPages(object sender, Wizard.BeforeSwitchPagesEventArgs e)
		{
			if (e.NewIndex > e.OldIndex)
			{
				try
				{
					var importWizardPage = GetPageControl(wizard1.Pages[e.OldIndex]);
					// The importer is passed by ref, so the page may swap in a different Importer
					// that every later page then sees.
					Type nextPageType = importWizardPage.OnNext(ref _importer);

                    // Check for Import error
                    if (_importer.ImportException != null)
                    {
                        // Change text on final page to direct user to support with log file. 
                        lblThanks.Text = "There was an error importing some or all of your files. Please include the log on the previous page when asking for support.";
                    }

					if (nextPageType != null)
					{
						e.NewIndex = GetIndexWithPageType(nextPageType);
                        // In the Pages order, index 7 is the demo-token page and 8 is the finished
                        // page. With importStatus true, a jump to 7 becomes 8.
                        if ((e.NewIndex == 7) && (_importer.importStatus == true))
                        {
                            e.NewIndex = e.NewIndex + 1;
                        }
						_previousPages[e.NewIndex] = e.OldIndex;
					}
					else
					{
						// When the page returns no next type, the wizard jumps straight to the
						// finished page.
						e.NewIndex = wizard1.Pages.Count - 1;
					}
				}
				catch (PageValidationError exc)
				{
					MessageBox.Show(this, exc.Message, "Validation error", MessageBoxButtons.OK, MessageBoxIcon.Error);
					// Cancelling keeps the wizard on the current page so the user can correct the
					// input.
					e.Cancel = true;
				}
			}
			else if (e.NewIndex < e.OldIndex)
			{
				var importWizardPage = GetPageControl(wizard1.Pages[e.OldIndex]);
				importWizardPage.OnBack();
				// Back restores the page recorded when this one was entered forward.
				e.NewIndex = _previousPages[e.OldIndex];
			}
			else
			{
				throw new Exception("wizard1_BeforeSwitchPages: NewIndex == OldIndex..?!?");
			}
		}

		private void wizard1_AfterSwitchPages(object sender, Wizard.AfterSwitchPagesEventArgs e)
		{
			// The finished page gets no OnOpened. Instead, Cancel becomes an enabled Close button.
			if (e.NewIndex < wizard1.Pages.Count - 1)
			{
				var importWizardPage = GetPageControl(wizard1.Pages[e.NewIndex]);
				importWizardPage.OnOpened(_importer, _partition);
			}
			else
			{
				wizard1.CancelText = "Close";
				wizard1.CancelEnabled = true;
			}
		}

		internal Wizard Wizard
		{
			get
			{
				return wizard1;
			}
		}

		private void ImportTokensWizard_Load(object sender, EventArgs e)
		{

		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			// Escape closes the dialog at once, without going through the wizard's own handling.
			if (msg.WParam.ToInt32() == (int)Keys.Escape)
			{
				Close();
				return true;
			}

			return base.ProcessCmdKey(ref msg, keyData);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The form owns the importer that is current at close, which may be one a page
				// swapped in.
				if (_importer != null)
				{
					_importer.Dispose();
				}
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The order of Pages.AddRange sets the indices from 0 to 8 that navigation depends on.
		/// That order differs from the order of Controls.Add.
		/// </summary>
		private void InitializeComponent()
		{
			var resources = new ComponentResourceManager(typeof(ImportTokensWizard));
			this.wizard1 = new Wizard();
			this.pageFinished = new WizardPage();
			this.lblThanks = new TextBox();
			this.label1 = new Label();
			this.pictureBox1 = new PictureBox();
			this.pageResults = new WizardPage();
			this.results1 = new Results();
			this.pageProgramYubikeys = new WizardPage();
			this.programYubikeys1 = new ProgramYubikeys();
			this.pageConfigureYubikeys = new WizardPage();
			this.yubikeySettings1 = new YubikeySettings();
			this.pageImportOnline = new WizardPage();
			this.onlineUnavailable1 = new OnlineUnavailable();
			this.pageProgress = new WizardPage();
			this.progress1 = new Progress();
			this.pageChooseContainer = new WizardPage();
			this.chooseTargetContainer1 = new ChooseTargetContainer();
			this.pageChooseFilename = new WizardPage();
			this.chooseFile1 = new ChooseFile();
			this.pageDeleteDemo = new WizardPage();
			this.removeDemoTokens1 = new RemoveDemoTokens();
			this.wizard1.SuspendLayout();
			this.pageFinished.SuspendLayout();
			((ISupportInitialize)this.pictureBox1).BeginInit();
			this.pageResults.SuspendLayout();
			this.pageProgramYubikeys.SuspendLayout();
			this.pageConfigureYubikeys.SuspendLayout();
			this.pageImportOnline.SuspendLayout();
			this.pageProgress.SuspendLayout();
			this.pageChooseContainer.SuspendLayout();
			this.pageChooseFilename.SuspendLayout();
			this.pageDeleteDemo.SuspendLayout();
			this.SuspendLayout();
			// 
			// wizard1
			// 
			this.wizard1.Controls.Add(this.pageDeleteDemo);
			this.wizard1.Controls.Add(this.pageFinished);
			this.wizard1.Controls.Add(this.pageResults);
			this.wizard1.Controls.Add(this.pageProgramYubikeys);
			this.wizard1.Controls.Add(this.pageConfigureYubikeys);
			this.wizard1.Controls.Add(this.pageImportOnline);
			this.wizard1.Controls.Add(this.pageProgress);
			this.wizard1.Controls.Add(this.pageChooseContainer);
			this.wizard1.Controls.Add(this.pageChooseFilename);
			this.wizard1.HeaderImage = (Image)resources.GetObject("wizard1.HeaderImage");
			this.wizard1.Location = new Point(0, 0);
			this.wizard1.Margin = new Padding(5);
			this.wizard1.Name = "wizard1";
			this.wizard1.Pages.AddRange(new WizardPage[] {
				this.pageChooseFilename,
				this.pageChooseContainer,
				this.pageProgress,
				this.pageImportOnline,
				this.pageConfigureYubikeys,
				this.pageProgramYubikeys,
				this.pageResults,
				this.pageDeleteDemo,
				this.pageFinished});
			this.wizard1.Size = new Size(482, 448);
			this.wizard1.TabIndex = 1;
			this.wizard1.AfterSwitchPages += new Wizard.AfterSwitchPagesEventHandler(this.wizard1_AfterSwitchPages);
			this.wizard1.BeforeSwitchPages += new Wizard.BeforeSwitchPagesEventHandler(this.wizard1_BeforeSwitchPages);
			// 
			// pageFinished
			// 
			this.pageFinished.BackColor = SystemColors.ControlLightLight;
			this.pageFinished.Controls.Add(this.lblThanks);
			this.pageFinished.Controls.Add(this.label1);
			this.pageFinished.Controls.Add(this.pictureBox1);
			this.pageFinished.Description = "Thanks for using GalteMex!";
			this.pageFinished.Location = new Point(0, 0);
			this.pageFinished.Name = "pageFinished";
			this.pageFinished.Size = new Size(482, 400);
			this.pageFinished.Style = WizardPageStyle.Custom;
			this.pageFinished.TabIndex = 23;
			this.pageFinished.Title = "Import finished";
			// 
			// lblThanks
			// 
			this.lblThanks.BorderStyle = BorderStyle.None;
			this.lblThanks.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			this.lblThanks.Location = new Point(234, 77);
			this.lblThanks.Multiline = true;
			this.lblThanks.Name = "lblThanks";
			this.lblThanks.Size = new Size(236, 224);
			this.lblThanks.TabIndex = 3;
			this.lblThanks.Text = "Thanks for using GalteMex!";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Font = new Font("Microsoft Sans Serif", 18F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
			this.label1.Location = new Point(229, 23);
			this.label1.Name = "label1";
			this.label1.Size = new Size(195, 29);
			this.label1.TabIndex = 1;
			this.label1.Text = "Import Finished";
			// 
			// pictureBox1
			// 
			this.pictureBox1.Dock = DockStyle.Left;
			this.pictureBox1.Image = GUIResources.Banner_left_164;
			this.pictureBox1.Location = new Point(0, 0);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new Size(210, 400);
			this.pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
			this.pictureBox1.TabIndex = 0;
			this.pictureBox1.TabStop = false;
			// 
			// pageResults
			// 
			this.pageResults.Controls.Add(this.results1);
			this.pageResults.Description = "Results";
			this.pageResults.Location = new Point(0, 0);
			this.pageResults.Name = "pageResults";
			this.pageResults.Size = new Size(482, 400);
			this.pageResults.TabIndex = 19;
			this.pageResults.Title = "Import Wizard";
			// 
			// results1
			// 
			this.results1.AutoSize = true;
			this.results1.Location = new Point(3, 88);
			this.results1.Margin = new Padding(2, 2, 2, 2);
			this.results1.Name = "results1";
			this.results1.Size = new Size(467, 295);
			this.results1.TabIndex = 0;
			// 
			// pageProgramYubikeys
			// 
			this.pageProgramYubikeys.Controls.Add(this.programYubikeys1);
			this.pageProgramYubikeys.Description = "Program YubiKeys";
			this.pageProgramYubikeys.Location = new Point(0, 0);
			this.pageProgramYubikeys.Name = "pageProgramYubikeys";
			this.pageProgramYubikeys.Size = new Size(482, 400);
			this.pageProgramYubikeys.TabIndex = 21;
			this.pageProgramYubikeys.Title = "Import Wizard";
			// 
			// programYubikeys1
			// 
			this.programYubikeys1.Location = new Point(3, 85);
			this.programYubikeys1.Margin = new Padding(2, 2, 2, 2);
			this.programYubikeys1.Name = "programYubikeys1";
			this.programYubikeys1.Size = new Size(476, 260);
			this.programYubikeys1.TabIndex = 0;
			// 
			// pageConfigureYubikeys
			// 
			this.pageConfigureYubikeys.Controls.Add(this.yubikeySettings1);
			this.pageConfigureYubikeys.Description = "Configure YubiKeys";
			this.pageConfigureYubikeys.Location = new Point(0, 0);
			this.pageConfigureYubikeys.Name = "pageConfigureYubikeys";
			this.pageConfigureYubikeys.Size = new Size(482, 400);
			this.pageConfigureYubikeys.TabIndex = 22;
			this.pageConfigureYubikeys.Title = "Import Wizard";
			// 
			// yubikeySettings1
			// 
			this.yubikeySettings1.Location = new Point(3, 81);
			this.yubikeySettings1.Margin = new Padding(2);
			this.yubikeySettings1.Name = "yubikeySettings1";
			this.yubikeySettings1.Size = new Size(328, 178);
			this.yubikeySettings1.TabIndex = 0;
			// 
			// pageImportOnline
			// 
			this.pageImportOnline.Controls.Add(this.onlineUnavailable1);
			this.pageImportOnline.Description = "Online import";
			this.pageImportOnline.Location = new Point(0, 0);
			this.pageImportOnline.Name = "pageImportOnline";
			this.pageImportOnline.Size = new Size(482, 400);
			this.pageImportOnline.TabIndex = 20;
			this.pageImportOnline.Title = "Import Wizard";
			// 
			// onlineUnavailable1
			// 
			this.onlineUnavailable1.Location = new Point(12, 86);
			this.onlineUnavailable1.Margin = new Padding(2);
			this.onlineUnavailable1.Name = "onlineUnavailable1";
			this.onlineUnavailable1.Size = new Size(332, 287);
			this.onlineUnavailable1.TabIndex = 0;
			// 
			// pageProgress
			// 
			this.pageProgress.Controls.Add(this.progress1);
			this.pageProgress.Description = "Importing...";
			this.pageProgress.Location = new Point(0, 0);
			this.pageProgress.Name = "pageProgress";
			this.pageProgress.Size = new Size(482, 400);
			this.pageProgress.TabIndex = 18;
			this.pageProgress.Title = "Import Wizard";
			// 
			// progress1
			// 
			this.progress1.Location = new Point(0, 95);
			this.progress1.Margin = new Padding(2, 2, 2, 2);
			this.progress1.Name = "progress1";
			this.progress1.Size = new Size(470, 289);
			this.progress1.TabIndex = 0;
			// 
			// pageChooseContainer
			// 
			this.pageChooseContainer.Controls.Add(this.chooseTargetContainer1);
			this.pageChooseContainer.Description = "Select container";
			this.pageChooseContainer.Location = new Point(0, 0);
			this.pageChooseContainer.Name = "pageChooseContainer";
			this.pageChooseContainer.Size = new Size(482, 400);
			this.pageChooseContainer.TabIndex = 17;
			this.pageChooseContainer.Title = "Import Wizard";
			// 
			// chooseTargetContainer1
			// 
			this.chooseTargetContainer1.Location = new Point(0, 79);
			this.chooseTargetContainer1.Margin = new Padding(2, 2, 2, 2);
			this.chooseTargetContainer1.Name = "chooseTargetContainer1";
			this.chooseTargetContainer1.Size = new Size(433, 318);
			this.chooseTargetContainer1.TabIndex = 0;
			// 
			// pageChooseFilename
			// 
			this.pageChooseFilename.Controls.Add(this.chooseFile1);
			this.pageChooseFilename.Description = "Select file";
			this.pageChooseFilename.Location = new Point(0, 0);
			this.pageChooseFilename.Name = "pageChooseFilename";
			this.pageChooseFilename.Size = new Size(482, 400);
			this.pageChooseFilename.TabIndex = 16;
			this.pageChooseFilename.Title = "Import Wizard";
			// 
			// chooseFile1
			// 
			this.chooseFile1.AllowDrop = true;
			this.chooseFile1.Location = new Point(0, 84);
			this.chooseFile1.Margin = new Padding(2);
			this.chooseFile1.Name = "chooseFile1";
			this.chooseFile1.Size = new Size(421, 313);
			this.chooseFile1.TabIndex = 0;
			// 
			// pageDeleteDemo
			// 
			this.pageDeleteDemo.Controls.Add(this.removeDemoTokens1);
			this.pageDeleteDemo.Description = "Delete sample and demo tokens";
			this.pageDeleteDemo.Location = new Point(0, 0);
			this.pageDeleteDemo.Name = "pageDeleteDemo";
			this.pageDeleteDemo.Size = new Size(482, 400);
			this.pageDeleteDemo.TabIndex = 24;
			this.pageDeleteDemo.Title = "Import Wizard";
			// 
			// removeDemoTokens1
			// 
			this.removeDemoTokens1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.removeDemoTokens1.Location = new Point(3, 68);
			this.removeDemoTokens1.Name = "removeDemoTokens1";
			this.removeDemoTokens1.Size = new Size(476, 329);
			this.removeDemoTokens1.TabIndex = 0;
			// 
			// ImportTokensWizard
			// 
			this.AutoScaleMode = AutoScaleMode.None;
			this.ClientSize = new Size(482, 448);
			this.Controls.Add(this.wizard1);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Icon = GUIResources.galtemex_logo;
			this.MaximizeBox = false;
			this.Name = "ImportTokensWizard";
			this.SizeGripStyle = SizeGripStyle.Hide;
			this.Text = "GalteMex";
			this.Load += new EventHandler(this.ImportTokensWizard_Load);
			this.wizard1.ResumeLayout(false);
			this.pageFinished.ResumeLayout(false);
			this.pageFinished.PerformLayout();
			((ISupportInitialize)this.pictureBox1).EndInit();
			this.pageResults.ResumeLayout(false);
			this.pageResults.PerformLayout();
			this.pageProgramYubikeys.ResumeLayout(false);
			this.pageConfigureYubikeys.ResumeLayout(false);
			this.pageImportOnline.ResumeLayout(false);
			this.pageProgress.ResumeLayout(false);
			this.pageChooseContainer.ResumeLayout(false);
			this.pageChooseFilename.ResumeLayout(false);
			this.pageDeleteDemo.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
