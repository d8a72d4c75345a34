/*
 * Runs the first import wizard page, where the checked radio button picks the importer and the
 * next page. The YubiKey and online choices swap in a new importer that keeps the old target
 * container, then go to the container page. The file choice checks the path, makes sure an
 * ImportFromFile importer holds it and goes straight to Progress. Browsing for a file or dropping
 * one fills the path and checks the file option.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.Library;

namespace GalteMex.ActiveDirectory.GUI.Import
{
	/// <summary>
	/// First wizard page: chooses what to import. A file is imported into the container the wizard
	/// was opened on; YubiKeys and online import go through the container page first.
	/// </summary>
	internal class ChooseFile : UserControl, IImportWizardPage
	{
		private RadioButton rbFile;
		private TextBox txtFileName;
		private Button btnBrowse;
		private RadioButton rbYubikeys;
		private RadioButton rbOnline;

		public ChooseFile()
		{
			InitializeComponent();
		}

		/// <summary>
		/// When the page is shown again with a file importer, its path is put back in the box; any
		/// other importer leaves the box as it is.
		/// </summary>
		public void OnOpened(Importer importer, GalteMexPartition partition)
		{
			var fromFile = importer as ImportFromFile;
			if (fromFile != null && fromFile.FileName != null)
				txtFileName.Text = fromFile.FileName;
		}

		public Type OnNext(ref Importer importer)
		{
			// The radio buttons are tested before the path, so an empty or stale path never blocks
			// the YubiKey or online routes.
			if (rbYubikeys.Checked)
			{
				SwapImporter(ref importer, new ImportYubikeyViaReprogramming(), typeof(YubikeySettings));
				return typeof(ChooseTargetContainer);
			}
			if (rbOnline.Checked)
			{
				SwapImporter(ref importer, new ImportOnline(), typeof(OnlineUnavailable));
				return typeof(ChooseTargetContainer);
			}

			// A path that is only blanks counts as empty. File.Exists is false for a directory, so
			// a folder is refused too.
			string fileName = txtFileName.Text.Trim();
			if (fileName.Length == 0)
				throw new PageValidationError("Please choose the file to import.");
			if (!File.Exists(fileName))
				throw new PageValidationError("The file " + fileName + " does not exist.");

			// Only a non-file importer is replaced, so a file importer that is already in use
			// keeps its state.
			if (!(importer is ImportFromFile))
				SwapImporter(ref importer, new ImportFromFile(), typeof(ChooseFile));
			((ImportFromFile)importer).FileName = fileName;
			return typeof(Progress);
		}

		public void OnBack()
		{
		}

		/// <summary>
		/// Replaces the importer, keeping its target container. The old importer is disposed so its
		/// log capture leaves the root logger.
		/// </summary>
		private static void SwapImporter(ref Importer importer, Importer replacement, Type pageAfterChooseTargetContainer)
		{
			// An importer of the same type is kept with its settings and the new instance is
			// dropped, so going back and forward does not reset, for example, the YubiKey
			// settings.
			if (importer.GetType() == replacement.GetType())
			{
				replacement.Dispose();
				return;
			}
			// This copy happens before the old importer is disposed, so the target container
			// carries over.
			replacement.TargetContainer = importer.TargetContainer;
			replacement.PageAfterChooseTargetContainer = pageAfterChooseTargetContainer;
			importer.Dispose();
			importer = replacement;
		}

		private void btnBrowse_Click(object sender, EventArgs e)
		{
			using (var dlg = new OpenFileDialog())
			{
				dlg.Title = "Choose the file to import";
				dlg.Filter = "All files (*.*)|*.*";
				if (dlg.ShowDialog(this) == DialogResult.OK)
				{
					txtFileName.Text = dlg.FileName;
					rbFile.Checked = true;
				}
			}
		}

		private void ChooseFile_DragEnter(object sender, DragEventArgs e)
		{
			e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
		}

		private void ChooseFile_DragDrop(object sender, DragEventArgs e)
		{
			var files = e.Data.GetData(DataFormats.FileDrop) as string[];
			if (files != null && files.Length > 0)
			{
				// When several files are dropped, only the first one is used.
				txtFileName.Text = files[0];
				rbFile.Checked = true;
			}
		}

		private void InitializeComponent()
		{
			this.rbFile = new RadioButton();
			this.txtFileName = new TextBox();
			this.btnBrowse = new Button();
			this.rbYubikeys = new RadioButton();
			this.rbOnline = new RadioButton();
			this.SuspendLayout();
			// 
			// rbFile
			// 
			this.rbFile.AutoSize = true;
			this.rbFile.Checked = true;
			this.rbFile.Location = new Point(12, 8);
			this.rbFile.Name = "rbFile";
			this.rbFile.Text = "Import from a file (tokens assignment list, license or key):";
			// 
			// txtFileName
			// 
			this.txtFileName.Location = new Point(30, 34);
			this.txtFileName.Name = "txtFileName";
			this.txtFileName.Size = new Size(290, 20);
			// 
			// btnBrowse
			// 
			this.btnBrowse.Location = new Point(326, 32);
			this.btnBrowse.Name = "btnBrowse";
			this.btnBrowse.Size = new Size(75, 23);
			this.btnBrowse.Text = "Browse...";
			this.btnBrowse.Click += new EventHandler(this.btnBrowse_Click);
			// 
			// rbYubikeys
			// 
			this.rbYubikeys.AutoSize = true;
			this.rbYubikeys.Location = new Point(12, 72);
			this.rbYubikeys.Name = "rbYubikeys";
			this.rbYubikeys.Text = "Program YubiKeys and import them";
			// 
			// rbOnline
			// 
			this.rbOnline.AutoSize = true;
			this.rbOnline.Location = new Point(12, 98);
			this.rbOnline.Name = "rbOnline";
			this.rbOnline.Text = "Import online";
			// 
			// ChooseFile
			// 
			this.Controls.Add(this.rbFile);
			this.Controls.Add(this.txtFileName);
			this.Controls.Add(this.btnBrowse);
			this.Controls.Add(this.rbYubikeys);
			this.Controls.Add(this.rbOnline);
			this.Name = "ChooseFile";
			this.Size = new Size(421, 313);
			this.DragEnter += new DragEventHandler(this.ChooseFile_DragEnter);
			this.DragDrop += new DragEventHandler(this.ChooseFile_DragDrop);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
