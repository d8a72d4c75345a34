/*
 * Backs an MMC scope node that shows a directory container of tokens, either as an error view or
 * as a multi-select list view bound to that container. SetContainersView stores the container,
 * builds the list view's tag with refresh hooks and a token loader, and registers paste formats
 * and the container DN as shared data. RefreshChildContainers then rebuilds child nodes and the
 * action pane from the directory and from permission checks. Cut, paste, rename, delete, import
 * and new-container actions change the directory first, then patch the scope tree or raise
 * RefreshEvent so list views reload. Failures in asynchronous handlers replace the children with
 * an error node, while synchronous handlers show a dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.ManagementConsole;
using Microsoft.ManagementConsole.Advanced;
using System.IO;
using System.DirectoryServices.Protocols;
using GalteMex.ActiveDirectory.Library;
using GalteMex.ActiveDirectory.Library.Licensing;
using Microsoft.Win32;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.MMCv2.Core;
using GalteMex.ActiveDirectory.GUI;
using GalteMex.ActiveDirectory.GUI.Import;

namespace GalteMex.ActiveDirectory.MMCv2
{
    /// <summary>
    /// Subclasses supply the description bar text and a hook run after a successful load. They may
    /// override LoadNonTokenNodes and GetActionPaneItems to add their own children and actions.
    /// Container is null while the node is in error view, and RefreshChildContainers and
    /// OnAddPropertyPages test for that before touching the directory.
    /// </summary>
    abstract class TokensNode : ScopeNode
    {
        static log4net.ILog log = log4net.LogManager.GetLogger(typeof(TokensNode));
		internal abstract string DescriptionBarText { get; }
        /// <summary>
        /// Set by SetContainersView and cleared by SetErrorView; null means the node has no
        /// directory container to act on.
        /// </summary>
        internal TokensContainer Container { get; private set; }
        /// <summary>
        /// List views subscribe through the RegisterOnRefresh callback in their tag. It is raised
        /// with the status object as sender after imports, token pastes, renames and refreshes, so
        /// the lists reload their tokens.
        /// </summary>
        internal event EventHandler RefreshEvent;
        protected abstract void OnLoadedSuccessfully();

        /// <summary>
        /// Called by RefreshChildContainers right after Children is cleared and before the search
        /// and subcontainer nodes are added, so any nodes added here come first.
        /// </summary>
        protected virtual void LoadNonTokenNodes(TokensContainer rootTokensContainer){}

        /// <summary>
        /// Orders subcontainer nodes by display name using string.CompareTo, which compares with
        /// the current culture rather than ordinally.
        /// </summary>
        static Comparison<TokensNode> byDisplayName = delegate(TokensNode a, TokensNode b)
        {
            return a.DisplayName.CompareTo(b.DisplayName);
        };

        internal TokensNode(bool hideExpandIcon) : base(hideExpandIcon)
        {
        }
        /// <summary>
        /// Puts the node into a no-container state: Container becomes null, children, actions and
        /// verbs are removed, paste is disabled and the container DN shared item is dropped, so
        /// later handlers that check Container skip directory work. The single form view carries
        /// the ErrorViewParams in its Tag for RootErrorView to read.
        /// </summary>
        internal void SetErrorView(ErrorViewParams p)
        {
            try
            {
                log.DebugFormat("SetErrorView {0}", p);
                DisplayName = "Tokens";
                SelectedImageIndex = ImageIndex = SnapInIcons.error;
                Container = null;
                Children.Clear();
                ActionsPaneItems.Clear();
                EnabledStandardVerbs = StandardVerbs.None;
                FormViewDescription viewDescription = new FormViewDescription();
                viewDescription.DisplayName = p.ShortMessage;
                viewDescription.ViewType = typeof(FormView);
                viewDescription.ControlType = typeof(RootErrorView);
                viewDescription.Tag = p;
                ViewDescriptions.Clear();
                ViewDescriptions.Add(viewDescription);
                log.InfoFormat("added view: {0}", viewDescription.DisplayName);
                // An empty list of format ids means nothing can be pasted onto this node.
                SetAllowedClipboardFormatIdsForPaste(new string[] { });
                SharedData.Remove("GalteMex_Container_DN");
            }
            catch (Exception e)
            {
                // If reconfiguring fails, the message view is added after any views still present,
                // and the DefaultIndex assignment below still selects the first one.
                DisplayName = "Tokens";
                log.Error("TokensNode", e);
                MessageViewDescription veDesc = new MessageViewDescription("Error", e.ToString(), MessageViewIcon.Error);
                veDesc.DisplayName = "Error";
                this.ViewDescriptions.Add(veDesc);
            } 
            // Runs on both paths, so the first view in the list is the one shown by default.
            ViewDescriptions.DefaultIndex = 0;
        }
        /// <summary>
        /// Binds the node to containerProvider.ThisContainer and sets it up as a list view. It must
        /// run before RefreshChildContainers or any handler that uses Container. New nodes get it
        /// right after construction in OnNewContainer, OnPaste and RefreshChildContainers.
        /// </summary>
        internal void SetContainersView(IContainerProvider containerProvider)
        {
            try
            {
                // Each call overwrites LicensingNode.ConfigSet with this container's config set,
                // so the most recently loaded node decides its value.
                LicensingNode.ConfigSet = containerProvider.ThisContainer.Partition.ConfigSet;
                
                // store the container for sub-classes' convenience
                Container = containerProvider.ThisContainer;
                DisplayName = containerProvider.DisplayName;

                // create view description
                MmcListViewDescription viewDescription = new MmcListViewDescription();
                viewDescription.DisplayName = containerProvider.DisplayName;
                viewDescription.ViewType = typeof(TokensListView);
                viewDescription.Options |= MmcListViewOptions.MultiSelect;

                // extract values for the closure below (when this node is expanded to show sub containers)
                LdapConnection connection = Container.Partition.ConfigSet.Connection;
                // The list view gets its data only through this tag: callbacks to subscribe to
                // RefreshEvent, build the New menu and fetch tokens, plus the connection and DNs
                // it needs. GetTokens reads this.Container when it is called, while the DN,
                // connection and config set fields are copied now. ScopeNodeChildren hands over
                // this node's own children collection.
                viewDescription.Tag = new TokensListData
                {
                    RegisterOnRefresh = (EventHandler eh) => { this.RefreshEvent += eh; },
                    DeregisterOnRefresh = (EventHandler eh) => { this.RefreshEvent -= eh; },
                    MakeNewMenu = MakeNewMenu,

                    DescriptionBarText = DescriptionBarText,
                    IgnoreCut = false,
                    ScopeNodeChildren = Children,
                    GetTokens = () => this.Container.GetTokens(),
                    containerDN = Container.BaseDN,
                    conn = connection,
                    partitionDN = Container.Partition.DN,
                    confSet = Container.Partition.ConfigSet
                };

                // add view description and log
                ViewDescriptions.Clear();
                ViewDescriptions.Add(viewDescription);
                log.InfoFormat("added view: {0}", viewDescription.DisplayName);

                // Mobile soft token containers neither accept pastes nor publish their DN as
                // shared data, so they are not move targets or movable containers.
                if (! containerProvider.ThisContainer.IsMobileSoftTokensContainer)
                {
                    // Either token DNs or a container DN may be pasted here; OnPaste decides which
                    // kind of move it is by which item carries data.
                    SetAllowedClipboardFormatIdsForPaste(new string[] { "GalteMex_Token_DNs", "GalteMex_Container_DN" });

                    // Dragging onto this node means a move, which matches OnPaste: it refuses
                    // Copy.
                    DefaultDragAndDropVerb = DragAndDropVerb.Move;

                    // The shared item holds the container DN in UTF-16, the same encoding OnPaste
                    // decodes. OnRename rewrites it because a rename changes the DN. A reload
                    // replaces the item the last load added.
                    SharedData.Remove("GalteMex_Container_DN");
                    SharedData.Add(new WritableSharedDataItem("GalteMex_Container_DN", false));
                    SharedData.GetItem("GalteMex_Container_DN").SetData(Encoding.Unicode.GetBytes(Container.BaseDN));
                } 
                // Only reached when every step above succeeded; subclasses finish their own setup
                // here.
                OnLoadedSuccessfully();
            }
            catch (Exception e)
            {
                // Falls back to a message view. Container may already hold the new container if
                // the failure came later in the block.
                DisplayName = "Tokens";
                log.Error("TokensNode", e);
                MessageViewDescription veDesc = new MessageViewDescription("Error", e.ToString(), MessageViewIcon.Error);
                veDesc.DisplayName = "Error";
                this.ViewDescriptions.Add(veDesc);
            } 
            ViewDescriptions.DefaultIndex = 0;
        }

        /// <summary>
        /// Builds a New group with one Container action. The Tag delegate is what OnSyncAction
        /// invokes, so choosing the action calls OnNewContainer. The same method is handed to the
        /// list view through TokensListData and used by GetActionPaneItems.
        /// </summary>
        internal ActionsPaneItem MakeNewMenu()
        {
            ActionGroup newContainerMenu = new ActionGroup("New","Create new objects in this container");
            ActionsPaneItemCollection items = newContainerMenu.Items;

            SyncAction newContainer = new SyncAction("Container", "Create a new sub-container");
            newContainer.Checked = false;
            newContainer.Tag = new NodeActionDelegate(OnNewContainer);
            items.Add(newContainer);
            return newContainerMenu;
        }
 
        /// <summary>
        /// Checks the import license first; if it is refused, a warning is shown and nothing else
        /// happens. After the wizard closes, whatever its result, scope nodes for containers the
        /// importer deleted are removed. Then, only if a list view subscribed to RefreshEvent,
        /// child containers are rebuilt and the lists reload.
        /// </summary>
        protected void OnImportTokens(SyncStatus status)
        {
            LicensingStatus ls;
            if (!LicensingNode.AllowImport(out ls))
            {
                LicensingNode.ShowDisallowedWarning(ls, SnapIn);
                return;
            }

            using (ImportTokensWizard wiz = new ImportTokensWizard(Container))
            {
                SnapIn.Console.ShowDialog(wiz);
                Importer importer = wiz.Importer;
                foreach (string deletedContainerDN in importer.DeletedContainerDNs)
                {
                    // The search starts at the root because a deleted container may be anywhere in
                    // the tree, not only below this node. If FindSubcontainer returns null,
                    // no scope node was loaded for it and there is nothing to remove.
                    RootTokensNode root = GetRootTokensNode(this);
					TokensNode node = FindSubcontainer(deletedContainerDN, root);
                    // A match with no parent cannot be removed from a children list, so it is
                    // skipped.
                    if (node != null && node.Parent != null)
                        node.Parent.Children.Remove(node);
                }
            }

            // RefreshChildContainers runs only when something listens; with no subscriber the
            // scope children are left as they are.
            if (RefreshEvent != null)
            {
                RefreshChildContainers();
                RefreshEvent(status, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Depth-first search for the loaded TokensNode whose container BaseDN matches, ignoring
        /// case. A child that is not a TokensNode, or is one in error view, ends that branch, so
        /// its children are never searched. Returns the first match in child order, or null.
        /// </summary>
        private TokensNode FindSubcontainer(string containerDN, ScopeNode parentNode)
        {
            TokensNode tokensNode = parentNode as TokensNode;
            if (tokensNode == null)
                return null;
            if (tokensNode.Container == null)
                return null;
            if (tokensNode.Container.BaseDN.Equals(containerDN, StringComparison.OrdinalIgnoreCase))
                return tokensNode;

            foreach(ScopeNode childNode in parentNode.Children)
            {
                TokensNode foundNode = FindSubcontainer(containerDN, childNode);
                if(foundNode != null)
                    return foundNode;
            }
            return null;

        }

        /// <summary>
        /// Walks Parent links upward until it meets a RootTokensNode. If it first reaches a node
        /// with no parent, it throws, and OnSyncAction turns that into an error dialog.
        /// </summary>
        private RootTokensNode GetRootTokensNode(ScopeNode subcontainer)
        {
            if (subcontainer is RootTokensNode)
                return (RootTokensNode)subcontainer;
            if (subcontainer.Parent == null)
                throw new Exception("BUG: GetRootTokensNode: none found");
            return GetRootTokensNode(subcontainer.Parent);
        }

        /// <summary>
        /// Creates the subcontainer in the directory only when the dialog returns OK, using the
        /// dialog's ChosenName. It then adds a matching scope node in sorted place without
        /// rebuilding the other children. Exceptions from NewSubcontainer propagate to
        /// OnSyncAction.
        /// </summary>
        protected void OnNewContainer(SyncStatus status)
        {
            using (NewContainer f = new NewContainer(this.Container))
            {
                DialogResult result = SnapIn.Console.ShowDialog(f);
                if (result == DialogResult.OK)
                {
                    log.Debug("OnNewContainer: OK");
                    string name = f.ChosenName;
                    TokensContainer newTokensContainer = this.Container.NewSubcontainer(name);
                    SubcontainerTokensNode newTokensNode = new SubcontainerTokensNode(true);
                    newTokensNode.SetContainersView(new SubcontainerProvider(newTokensContainer));
                    InsertSubcontainerIntoPosition(newTokensNode);
                }
            }
        }

        /// <summary>
        /// Inserts before the first SubcontainerTokensNode whose name sorts after the new one;
        /// other children are stepped over. Example: with children [Search, Alpha, Gamma] and new
        /// node Beta, Search is passed (index 1), Alpha sorts lower (index 2), and Gamma sorts
        /// higher, so Beta goes at index 2. If nothing sorts after it, it goes at the end.
        /// </summary>
        private void InsertSubcontainerIntoPosition(ScopeNode newNode)
        {
            int index = 0;
            foreach (ScopeNode childNode in Children)
            {
                if (childNode is SubcontainerTokensNode)
                {
                    if (newNode.DisplayName.CompareTo(childNode.DisplayName) < 0)
                    {
                        break;
                    }
                }
                index++;
            }
            Children.Insert(index, newNode);
        }

        /// <summary>
        /// After the base cut, the node leaves its parent's children at once. The paste target
        /// builds a fresh node for the moved container. Any failure replaces this node's children
        /// with an error node.
        /// </summary>
        protected override void OnCut(AsyncStatus status)
        {
            log.Debug("OnCut");
            try
            {
                log.DebugFormat("OnCut: {0}", this.DisplayName);
                base.OnCut(status);
                this.Parent.Children.Remove(this);
            }
            catch (Exception ex)
            {
                ShowExceptionAsync(ex, "OnCut");
            }
        }

        /// <summary>
        /// Moves the objects named in the shared data into this container; Copy is refused. Exactly
        /// one of the two items must carry data: token DNs make it a token move and a container DN
        /// makes it a container move, while none or both throws and ends in the error dialog. The
        /// text is split into one DN per line, the user confirms, and each DN is moved in order.
        /// </summary>
        protected override bool OnPaste(SharedData data, DragAndDropVerb pasteType, SyncStatus status)
        {
            log.DebugFormat("OnPaste called with pasteType " + pasteType);
            string dns;

            bool pastingTokens;
            try
            {
                if (pasteType == DragAndDropVerb.Copy)
                {
                    log.Warn("CopyHere not supported!");
                    return false;
                }

                // Both items are requested by format id; the null checks below treat an item that
                // came back without data as absent.
                data.Add(new SharedDataItem("GalteMex_Token_DNs"));
                data.Add(new SharedDataItem("GalteMex_Container_DN"));

                dns = null;
                pastingTokens = false; // means moving container
                try
                {
                    byte[] tokenDNs = data.GetItem("GalteMex_Token_DNs").GetData();
                    byte[] containerDN = data.GetItem("GalteMex_Container_DN").GetData();
                    log.DebugFormat("GalteMex_Token_DNs:    {0} bytes", tokenDNs == null ? "null" : tokenDNs.Length.ToString());
                    log.DebugFormat("GalteMex_Container_DN: {0} bytes", containerDN == null ? "null" : containerDN.Length.ToString());
                    int count = 0;
                    if(tokenDNs != null)
                    {
                        count++;
                        dns = Encoding.Unicode.GetString(tokenDNs);
                        pastingTokens = true;
                    }
                    if (containerDN != null)
                    {
                        count++;
                        dns = Encoding.Unicode.GetString(containerDN);
                        pastingTokens = false;
                    }
                    if (count == 0)
                        throw new Exception("No shared data");
                    if (count > 1)
                        throw new Exception("Both shared data items are filled..?!");
                }
                catch (PrimarySnapInDataException pe)
                {
                    // A failure to fetch the data from the source snap-in cancels the paste
                    // quietly, leaving only a log entry.
                    log.Error("OnPaste caught exception", pe);
                    return false;
                }
                log.Debug("OnPaste received DNs:\n" + dns);

                // StringReader.ReadLine splits on \r, \n or \r\n, so "A\nB" yields the two DNs A
                // and B. An empty string yields no lines at all.
                StringReader sr = new StringReader(dns);
                List<TokensContainer> newSubcontainers = new List<TokensContainer>();

                List<string> lines = new List<string>();
                string line;
                while( (line = sr.ReadLine()) != null)
                    lines.Add(line);


                MessageBoxParameters mbp = new MessageBoxParameters();
                mbp.Buttons = MessageBoxButtons.YesNoCancel;
                mbp.Caption = "GalteMex";
                mbp.DefaultButton = MessageBoxDefaultButton.Button3;
                mbp.Icon = MessageBoxIcon.Exclamation;
                // Example: 1 line gives "move 1 object?" and 3 lines give "move 3 objects?". The
                // default button is the third one, Cancel, so Enter does not confirm.
                mbp.Text = String.Format("Are you sure you want to move {0} object{1}?", lines.Count, lines.Count == 1 ? "" : "s");
                if (SnapIn.Console.ShowDialog(mbp) != DialogResult.Yes)
                    return false;

                foreach (string sourceDN in lines)
                {
                    if (pastingTokens)
                        Container.MoveTokenHere(sourceDN);
                    else
                    {
                        // Pasting a container onto itself returns false at once and ends the loop;
                        // the DNs are compared with ==, so case must match exactly.
                        if (Container.BaseDN == sourceDN)
                            return false;

                        // Each moved subcontainer is collected, so a scope node can be built for
                        // it after the loop.
                        newSubcontainers.Add(Container.MoveSubcontainerHere(sourceDN));
                    }
                }

                // Only token moves need a list view reload; container moves are shown by adding
                // nodes below.
                if (pastingTokens && RefreshEvent != null)
                    RefreshEvent(status, EventArgs.Empty);

                // Each moved container gets a new node placed in sorted order by
                // InsertSubcontainerIntoPosition.
                foreach (TokensContainer tc in newSubcontainers)
                {
                    SubcontainerProvider dc = new SubcontainerProvider(tc);
                    SubcontainerTokensNode tokensNode = new SubcontainerTokensNode(dc);
                    tokensNode.SetContainersView(dc);
                    InsertSubcontainerIntoPosition(tokensNode);
                }
                return true;   
            }
            catch(Exception e)
            {
                // An LDAP entryAlreadyExists result means a same-named object is already in this
                // container, and it gets its own plain message; every other failure goes to the
                // exception dialog. Moves done before the failing DN are not undone here.
                DirectoryOperationException doe = e as DirectoryOperationException;
                if(doe != null && doe.Response != null && doe.Response.ResultCode == ResultCode.EntryAlreadyExists)
                {
                    MessageBoxParameters pars = new MessageBoxParameters();
                    pars.Buttons = MessageBoxButtons.OK;
                    pars.Caption = "GalteMex";
                    pars.Icon = MessageBoxIcon.Hand;
                    pars.Text = "The move could not be completed because a name already exists in the target container.";
                    SnapIn.Console.ShowDialog(pars);
                }
                else
                {
                    ShowExceptionSync(e, "OnPaste");
                }
                return false;
            }
        }

        /// <summary>
        /// Renames the container in the directory, then takes the display name from the container
        /// rather than from newText. The container DN shared item is rewritten with the new DN.
        /// Child nodes are rebuilt and list views reload because the DNs below the parent change
        /// with it.
        /// </summary>
        protected override void OnRename(string newText, SyncStatus status)
        {
            log.Debug("OnRename");
            try
            {
                base.OnRename(newText, status);
                this.Container.Rename(newText);
                string oldName = DisplayName;
                this.DisplayName = Container.DisplayName;
                log.InfoFormat("node renamed from {0} to {1}", oldName, this.DisplayName);

                SharedData.GetItem("GalteMex_Container_DN").SetData(Encoding.Unicode.GetBytes(Container.BaseDN));

                this.RefreshChildContainers();
                if (RefreshEvent != null)
                    RefreshEvent(status, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                ShowExceptionSync(ex, "OnRename");
            }
        }

        /// <summary>
        /// The directory delete comes first. The node leaves the tree only if that succeeded;
        /// otherwise the error dialog shows and the node stays.
        /// </summary>
        protected override void OnDelete(SyncStatus status)
        {
            log.Debug("OnDelete");
            try
            {
                base.OnDelete(status);
                this.Container.Delete();
                log.Info("node deleted");
                this.Parent.Children.Remove(this);
            }
            catch (System.Exception ex)
            {
                ShowExceptionSync(ex, "Failed to delete");
            }
        }

        /// <summary>
        /// Children are rebuilt from the directory on each expand before the base handler runs, so
        /// the tree shows the current subcontainers.
        /// </summary>
        protected override void OnExpand(AsyncStatus status)
        {
            log.Debug("OnExpand");
            try
            {
                RefreshChildContainers();
                base.OnExpand(status);
            }
            catch (Exception ex)
            {
                ShowExceptionAsync(ex, "OnExpand");
            }
        }

        /// <summary>
        /// Children end up in this order: nodes from LoadNonTokenNodes, then the search node on the
        /// root, then mobile soft token containers in directory order, then other subcontainers
        /// sorted by name. The actions pane is replaced as a whole on each call.
        /// </summary>
        public void RefreshChildContainers()
        {
            // removes any containers in the tree that no longer exist,
            // eg. if they've been deleted by another SDSP user (working concurrently)
            // clear the nodes
            Children.Clear();

            // if the container has gone (or we're in unconfigured mode) then we have nothing to do
            if (Container == null)
                return;
			
			LoadNonTokenNodes(this.Container);
            List<TokensNode> mobileSoftNodes = new List<TokensNode>(1);
            List<TokensNode> containerNodes = new List<TokensNode>(10);

            // build the containers tree
            bool removeFromParent = false;
            try
            {
                // SetContainersView catches its own errors, so a failing child shows an error view
                // instead of stopping the loop. Only errors from GetSubcontainers or from node
                // construction reach the catch below.
                foreach (TokensContainer t in this.Container.GetSubcontainers())
                {
                    SubcontainerProvider p = new SubcontainerProvider(t);
                    TokensNode n;
                    if (t.IsMobileSoftTokensContainer)
                    {
                        // MobileSoftTokensNode is built without the provider; SetContainersView
                        // below binds it to its container.
                        n = new MobileSoftTokensNode();
                        mobileSoftNodes.Add(n);
                    } else
                    {
                        n = new SubcontainerTokensNode(p);
                        containerNodes.Add(n);
                    }
                    n.SetContainersView(p);
                }
            }
            catch (DirectoryOperationException e)
            {
                // NoSuchObject means this node's container has gone from the directory, so the
                // node takes itself out of its parent and stops. Its children were already
                // cleared. Any other directory error propagates to the calling handler.
                if (e.Response != null && e.Response.ResultCode == ResultCode.NoSuchObject)
                    removeFromParent = true;
                else
                    throw;
            }
            if (removeFromParent)
            {
                Parent.Children.Remove(this);
                return;
            }
            SearchNode searchNode = null;
            if (this is RootTokensNode)
            {
                searchNode = new SearchNode(Container);
                Children.Add(searchNode);
            }
            
            containerNodes.Sort(byDisplayName);
            Children.AddRange(mobileSoftNodes.ToArray());
            Children.AddRange(containerNodes.ToArray());

            // add toolbar buttons
            List<ActionsPaneItem> ap = new List<ActionsPaneItem>(8);

			// Permissions are looked up for the config set on each rebuild. The Import action
			// needs import permission and is withheld for containers whose display name contains
			// "Mobile Soft Tokens" or "Temporary Tokens".
			MTPermissions perms = MTPerms.get(this.Container.Partition.ConfigSet);
            
            bool hasImportPermission = perms.hasImportPermission;
            if (hasImportPermission)
            {
                if (!this.Container.DisplayName.Contains("Mobile Soft Tokens") && !this.Container.DisplayName.Contains("Temporary Tokens"))
                { 
                    SyncAction newTerminalServerSession = new SyncAction("Import...", "Import tokens, licenses or users");
                    newTerminalServerSession.Checked = false;
                    // The Tag delegate routes the action through OnSyncAction to OnImportTokens.
                    newTerminalServerSession.Tag = new NodeActionDelegate(OnImportTokens);
                    ap.Add(newTerminalServerSession);
                }
            }

            // Only the root gets a search node, so only the root gets the Search group.
            if (searchNode != null)
            {
                ActionGroup searchMenu = new ActionGroup("Search", "Search for tokens");
                searchMenu.Items.AddRange(searchNode.MakeSearchMenuItems());
                ap.Add(searchMenu);
            }

            // Actions from GetActionPaneItems, which subclasses may override, come last.
            ap.AddRange(GetActionPaneItems());
            ActionsPaneItems.Clear();
            ActionsPaneItems.AddRange(ap.ToArray());
        }

        /// <summary>
        /// Default extra actions: the New menu, only with modify-container permission and not for
        /// containers whose name contains "Temporary Tokens". Because this is an iterator, the
        /// permission lookup runs only when RefreshChildContainers enumerates it.
        /// </summary>
        protected virtual IEnumerable<ActionsPaneItem> GetActionPaneItems()
        {

            MTPermissions perms = MTPerms.get(this.Container.Partition.ConfigSet);

            bool hasModifyContainerPermission = perms.hasModifyContainerPermission;
            if (hasModifyContainerPermission)
            {
                if (!this.Container.DisplayName.Contains("Temporary Tokens"))
                {
                    yield return MakeNewMenu();
                }
            }
            yield break;
        }

        /// <summary>
        /// Returns false on every path; children are loaded in OnExpand instead.
        /// </summary>
        protected override bool OnExpandFromLoad(SyncStatus status)
        {
            log.Debug("OnExpandFromLoad");
            try // base has no implementation
            {
                return false;
            }
            catch (Exception e)
            {
                ShowExceptionSync(e, "OnExpandFromLoad");
                return false;
            }
        }

        protected override void OnRefresh(AsyncStatus status)
        {
            log.Debug("OnRefresh");
            try
            {
                base.OnRefresh(status);
                this.RefreshChildContainers();
                if (RefreshEvent != null)
                    RefreshEvent(status, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                ShowExceptionAsync(ex, "OnRefresh");
            }
        }

        /// <summary>
        /// Only logs and defers to the base class. The actions built in this class are SyncActions,
        /// handled in OnSyncAction.
        /// </summary>
        protected override void OnAction(Microsoft.ManagementConsole.Action action, AsyncStatus status)
        {
            log.Debug("OnAction: " + (action.DisplayName ?? ""));
            base.OnAction(action, status);
        }

        /// <summary>
        /// Every SyncAction built in this class stores a NodeActionDelegate in Tag, and the cast
        /// relies on that; a Tag of another type throws, and the throw is caught and shown. TrimEnd
        /// strips trailing dots, so "Import..." appears as "Import" in the error title.
        /// </summary>
        protected override void OnSyncAction(SyncAction action, SyncStatus status)
        {
            string title = action.DisplayName ?? "";
            log.Debug("OnSyncAction: " + title);
            try
            {
                NodeActionDelegate f = (NodeActionDelegate)action.Tag;
                f(status);
            }
            catch (Exception e)
            {
                ShowExceptionSync(e, "Error executing action " + title.TrimEnd('.'));
            }
        }

        /// <summary>
        /// Pages are added only when the node has a container and the user is an enterprise or
        /// domain admin. License info comes first for every admin. Full permission adds
        /// installation, settings and configuration pages, otherwise a not-admin page is added, and
        /// role permission adds the two security pages. Pages appear in the order of the Add calls.
        /// </summary>
        protected override void OnAddPropertyPages(PropertyPageCollection propertyPages)
        {
            log.Debug("OnAddPropertyPages");
            try
            {
                if (this.Container != null)
                {
                    MTPermissions perms = MTPerms.get(this.Container.Partition.ConfigSet);
                    bool hasWritePermission = perms.hasFullPermission;
                    bool hasModifyRolePermission = perms.hasModifyRolePermission;
                    if (SDSPExtensionMethods.AmEnterpriseAdmin(this.Container.Partition.ConfigSet.Connection) ||
                        SDSPExtensionMethods.AmDomainAdmin(this.Container.Partition.ConfigSet.Connection))
                    // only available to authorised admins
                    {

                        try
                        {
                            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\GalteMex\RADIUS plugin");
                        }
                        catch { }

                        if (hasWritePermission)
                        {

                            propertyPages.Add(new TokenPropertyPage(new LicenseInfoPage(Container)));
                            propertyPages.Add(new TokenPropertyPage(new InstallationInfoPage(this.Container.Partition.ConfigSet)));

                        }
                        else
                        {
                            propertyPages.Add(new TokenPropertyPage(new LicenseInfoPage(Container)));
                            propertyPages.Add(new TokenPropertyPage(new NotAdminPage()));
                        }

                        if (hasModifyRolePermission)
                        {
                            // add permissions to see other panes
                            propertyPages.Add(new TokenPropertyPage(new SecurityGroupsPage(this.Container.Partition)));
                            propertyPages.Add(new TokenPropertyPage(new SecurityPermissionsPage(this.Container.Partition)));
                        }

                        if (hasWritePermission)
                        {
							propertyPages.Add(new TokenPropertyPage(new DomainSettingsPage(this.Container.Partition.ConfigSet)));
                            propertyPages.Add(new TokenPropertyPage(new ApiClientsPage(this.Container.Partition.ConfigSet)));
                            propertyPages.Add(new TokenPropertyPage(new MiscPage(Container)));
                            propertyPages.Add(new TokenPropertyPage(new APISettings(Container, SnapIn.Console)));
                            propertyPages.Add(new TokenPropertyPage(new RateLimiterPage(this.Container.Partition.ConfigSet)));
                            propertyPages.Add(new TokenPropertyPage(new ConfigSetPage(this.Container.Partition.ConfigSet)));

                        }
                        if (hasWritePermission)
                        {
                            propertyPages.Add(new TokenPropertyPage(new SMSSettingsPage(Container)));
                            propertyPages.Add(new TokenPropertyPage(new ProxySettingsPage(Container)));
                            propertyPages.Add(new TokenPropertyPage(new RADIUSAttributes(Container.Partition.ConfigSet)));
                        }
                    }
                    else
                    {
                        log.Debug("skipped - in error view mode (Container == null)");
                    }
                }
            }
            catch (Exception e)
            {
                ShowExceptionSync(e, "OnAddPropertyPages");
            }
        }

        /// <summary>
        /// Used from handlers that run with AsyncStatus. Instead of a dialog, it replaces all
        /// children with a single error node built by Utils.MakeErrorNode, which also receives the
        /// logger.
        /// </summary>
        private void ShowExceptionAsync(Exception e, string outerErrorMessage)
        {
            // show a blank root node with details
            Children.Clear();
            Children.Insert(0, Utils.MakeErrorNode(log, e, outerErrorMessage));
        }

        /// <summary>
        /// Used from handlers that receive a SyncStatus; the node's children are left untouched.
        /// </summary>
        private void ShowExceptionSync(Exception e, string outerErrorMessage)
        {
            // show the exception in a pop-up dialog box
            ExceptionMessageBoxWrapper.Show(e, outerErrorMessage, log, SnapIn.Console);
        }
    }
}
