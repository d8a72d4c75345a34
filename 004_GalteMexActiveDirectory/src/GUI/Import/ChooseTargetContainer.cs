/*
 * Rebuilds a tree of the partition's tokens containers each time the page opens and writes the
 * selected container to the importer. The next page is whatever the importer holds in
 * PageAfterChooseTargetContainer, so this one page serves both the YubiKey route and the online
 * route.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.Library;

namespace GalteMex.ActiveDirectory.GUI.Import
{
	/// <summary>
	/// Shows the partition's tokens containers as a tree and sets the importer's target container.
	/// The next page is the one the importer names.
	/// </summary>
	internal class ChooseTargetContainer : UserControl, IImportWizardPage
	{
		private Label lblPrompt;
		private TreeView treeContainers;

		public ChooseTargetContainer()
		{
			InitializeComponent();
		}

		public void OnOpened(Importer importer, GalteMexPartition partition)
		{
			treeContainers.BeginUpdate();
			treeContainers.Nodes.Clear();

			TokensContainer root = partition.GetRootTokensContainer();
			// Nodes are keyed by distinguished name, compared without regard to case, so each
			// container is placed once and a child can find its parent's node.
			var nodes = new Dictionary<string, TreeNode>(StringComparer.OrdinalIgnoreCase);
			TreeNode rootNode = new TreeNode(root.DisplayName) { Tag = root };
			nodes[root.BaseDN] = rootNode;
			treeContainers.Nodes.Add(rootNode);

			foreach (TokensContainer container in root.GetSubcontainersInSubtree())
			{
				// Containers that are already placed are skipped. A container whose parent DN has
				// no node yet, such as when a child is listed before its parent, is put under the
				// root.
				if (nodes.ContainsKey(container.BaseDN))
					continue;
				TreeNode parent;
				if (!nodes.TryGetValue(DirectoryUtils.GetParentDN(container.BaseDN), out parent))
					parent = rootNode;
				TreeNode node = new TreeNode(container.DisplayName) { Tag = container };
				nodes[container.BaseDN] = node;
				parent.Nodes.Add(node);
			}
			treeContainers.ExpandAll();
			treeContainers.EndUpdate();

			TreeNode selected;
			// The container chosen before is selected again if it is still in the tree; otherwise
			// the root is selected.
			if (importer.TargetContainer != null && nodes.TryGetValue(importer.TargetContainer.BaseDN, out selected))
				treeContainers.SelectedNode = selected;
			else
				treeContainers.SelectedNode = rootNode;
		}

		public Type OnNext(ref Importer importer)
		{
			if (treeContainers.SelectedNode == null)
				throw new PageValidationError("Please select the container to import into.");
			importer.TargetContainer = (TokensContainer)treeContainers.SelectedNode.Tag;
			return importer.PageAfterChooseTargetContainer;
		}

		public void OnBack()
		{
		}

		private void InitializeComponent()
		{
			this.lblPrompt = new Label();
			this.treeContainers = new TreeView();
			this.SuspendLayout();
			// 
			// lblPrompt
			// 
			this.lblPrompt.AutoSize = true;
			this.lblPrompt.Location = new Point(12, 4);
			this.lblPrompt.Name = "lblPrompt";
			this.lblPrompt.Text = "Select the container to import the tokens into:";
			// 
			// treeContainers
			// 
			this.treeContainers.HideSelection = false;
			this.treeContainers.Location = new Point(12, 24);
			this.treeContainers.Name = "treeContainers";
			this.treeContainers.Size = new Size(409, 285);
			// 
			// ChooseTargetContainer
			// 
			this.Controls.Add(this.lblPrompt);
			this.Controls.Add(this.treeContainers);
			this.Name = "ChooseTargetContainer";
			this.Size = new Size(433, 318);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
