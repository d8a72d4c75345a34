/*
 * Provides a "Search" scope node that starts on a message view and, after a search action,
 * switches to a token list view of results. Each search action asks for input, builds an LDAP
 * filter from it and passes it to ShowSearchResults. That method replaces the node's views, adds a
 * Clear action once and enables Refresh. ClearResults undoes all of this. Actions run through
 * OnSyncAction, which calls the NodeActionDelegate stored in each action's Tag, and refreshes
 * reach the list view through RefreshEvent.
 */
using System;
using Microsoft.ManagementConsole;
using Microsoft.ManagementConsole.Advanced;
using System.Windows.Forms;
using log4net;
using GalteMex.ActiveDirectory.Library;

namespace GalteMex.ActiveDirectory.MMCv2.Core {
	internal class SearchNode : ScopeNode {
		private static log4net.ILog log = log4net.LogManager.GetLogger(typeof(SearchNode));

		private TokensContainer _rootContainer;
		/// <summary>
		/// Stops ShowSearchResults from adding the separator and Clear action again on later
		/// searches; ClearResults resets it.
		/// </summary>
		private bool _clearActionAdded;

		// generate unique numbers for these so that their selected/unselected icons alternate.
		private static int _i = 0;
		
		internal SearchNode(TokensContainer rootContainer)
			: base(true) {
			_rootContainer = rootContainer;

			DisplayName = "Search";
			EnabledStandardVerbs = StandardVerbs.None;
			// The static counter picks the icon: the first node gets search_orange (0 % 2 == 0),
			// the second search_blue, the third orange again.
			SelectedImageIndex = ImageIndex = (_i++ % 2 == 0) ? (int)SnapInIcons.search_orange : (int)SnapInIcons.search_blue;

			AddStartView();

			ActionsPaneItems.AddRange(MakeSearchMenuItems());
		}

		private void AddStartView() {
			MessageViewDescription startView = new MessageViewDescription("GalteMex Search", "Please right-click on 'Search' to begin.", MessageViewIcon.Information);
			// With this view type, the start view reacts to the snap-in's node-selection event
			// while it is shown.
			startView.ViewType = typeof(MessageViewThatSelectsScopeNodes);
			startView.DisplayName = "Search";
			this.ViewDescriptions.Add(startView);
		}

		internal ActionsPaneItem[] MakeSearchMenuItems() {
			return new ActionsPaneItem[] { new SyncAction("Tokens by serial or YubiKey...", "Find all tokens with a certain serial number or a YubiKey output") { Checked = false, Tag = new NodeActionDelegate(FindBySerial) }
															 , new SyncAction("Tokens by users...", "Find all tokens assigned to certain users or groups") { Checked = false, Tag = new NodeActionDelegate(FindByUsers) }
				 };
		}

		private void FindBySerial(SyncStatus status) {
			string search;
			
			using (FindBySerial dialog = new FindBySerial()) {
				if (SnapIn.Console.ShowDialog(dialog) != DialogResult.OK) {
					return;
				}
				search = dialog.EnteredText;
				if (string.IsNullOrEmpty(search)) {
					return;
				}
				// The input is lowercased before the check. Any character other than a letter or
				// digit, such as a space or hyphen, rejects it with an error box.
				search = search.ToLowerInvariant();
				if (System.Text.RegularExpressions.Regex.Match(search, "[^A-Za-z0-9]").Success) {
					SnapIn.Console.ShowDialog(new Microsoft.ManagementConsole.Advanced.MessageBoxParameters { Buttons = MessageBoxButtons.OK, Caption = "GalteMex", Icon = MessageBoxIcon.Error, Text = "Only alphabetic or numeric characters are allowed for this search" });
					return;
				}
			}
			string saveDescription = "for serial *{0}*".F(search);

			string query;
			try {
				// Example: for a 20-character entry only its first 12 characters are searched,
				// giving (galtemexSerialNumber=*<first 12>*).
				if(search.Length == 18 || search.Length == 20) { // 18 = 12-char serial + 6 char client id
					query = string.Format("(galtemexSerialNumber=*{0}*)", search.Substring(0,12));
				} else {
					// hard to tell if it's a YubiKey 'password', or a hex string of a serial.  Try it
					// in all conceivable ways.
					string convertedSerial = YubiKeyToken.ExtractHexSerial(search);
					// If the extracted value is not valid hex, long.Parse throws FormatException
					// and the catch builds the fallback query from the text as entered.
					long decimalSerial = long.Parse(convertedSerial, System.Globalization.NumberStyles.HexNumber);
					// if we make it here, it was probably a YubiKey password.
					saveDescription = "for YubiKey {0} ({1}...)".F(decimalSerial,search.Substring(0, search.Length - 32));
					// The Substring above throws ArgumentOutOfRangeException for input shorter
					// than 32 characters, which also reaches the fallback with search unchanged.
					search = convertedSerial;
					query = string.Format("(|(cn=*{0}*)(galtemexSerialNumber=*{0}*))", search);
				}
			} catch (Exception) { // FormatException || ArgumentOutOfRangeException
				query = string.Format("(|(cn=*{0}*)(galtemexSerialNumber=*{0}*))", search);
			}

			ShowSearchResults(query, saveDescription);
		}

		private void FindByUsers(SyncStatus status) {
			// make them pick a user
			PickedUser user = Utils.ShowPickUserDialog(SnapIn, false);
			if (user != null) {
				// The GUID is written in "D" form in lower case, e.g.
				// "0f8fad5b-d9cb-469f-a165-70867728950e", to match galtemexUserID exactly. A raw
				// user name (no GUID) is stored as typed, so it is searched as such, escaped.
				string userId = user.GUID != null ? user.GUID.Value.ToString("D").ToLower() : GalteMex.ActiveDirectory.Library.Utils.EscapeLdapFilterValue(user.AccountName);
				string filter = "(galtemexUserID={0})".F(userId);
				ShowSearchResults(filter, "for tokens assigned to " + user.DisplayName);
			}
		}

		protected void ShowSearchResults(string filter, string descriptionBarText) {
			this.ViewDescriptions.Clear();

			MmcListViewDescription desc = new MmcListViewDescription();
			desc.DisplayName = "Search results";
			desc.ViewType = typeof(TokensListView);
			desc.Options = MmcListViewOptions.ExcludeScopeNodes;
			// The Tag gives the list view hooks onto this node's RefreshEvent and a GetTokens
			// closure over filter. Because of that closure, each refresh runs the same query again
			// against _rootContainer's subtree.
			desc.Tag = new TokensListData {
				RegisterOnRefresh = (eh) => RefreshEvent += eh,
				DeregisterOnRefresh = (eh) => RefreshEvent -= eh,
				MakeNewMenu = null,
				DescriptionBarText = descriptionBarText,
				IgnoreCut = true,
				ScopeNodeChildren = Children,
				GetTokens = () => _rootContainer.GetTokensInSubtree(filter),
				confSet = _rootContainer.Partition == null ? null : _rootContainer.Partition.ConfigSet
			};
			ViewDescriptions.Add(desc);
			ViewDescriptions.DefaultIndex = 0;

			if (!_clearActionAdded) {
				ActionsPaneItems.AddRange(new ActionsPaneItem[] { new ActionSeparator(), new SyncAction("Clear", "Clears the search results") { Checked = false, Tag = new NodeActionDelegate(ClearResults) } });
				_clearActionAdded = true;
			}

			SelectMe();

			log.InfoFormat("added view: {0}", desc.DisplayName);
			// Refresh is offered only while results are shown; ClearResults sets it back to None.
			this.EnabledStandardVerbs = StandardVerbs.Refresh;
		}

		private void ClearResults(SyncStatus status) {
			this.ViewDescriptions.Clear();
			AddStartView();
			this.ActionsPaneItems.Clear();
			this.ActionsPaneItems.AddRange(MakeSearchMenuItems());
			_clearActionAdded = false;
			this.EnabledStandardVerbs = StandardVerbs.None;
			SelectMe();
		}

		private void SelectMe() {
			((GalteMexADUCExtension)SnapIn).SelectScopeNode(this);
		}


		#region Refresh
		
		protected override void OnSyncAction(SyncAction action, SyncStatus status) {
			// A null display name becomes empty text. TrimEnd('.') turns "Tokens by users..." into
			// "Tokens by users" in the error caption.
			string actionName = action.DisplayName ?? "";
			log.Debug("OnSyncAction: " + actionName);
			try {
				// Each action must carry a NodeActionDelegate Tag. Any exception from the cast or
				// the handler is shown in a message box.
				NodeActionDelegate method = (NodeActionDelegate)action.Tag;
				method(status);
			} catch (Exception ex) {
				ShowExceptionSync(ex, "Error executing action " + actionName.TrimEnd('.'));
			}
		}
		
		// event for sub-node enumeration
		private event EventHandler RefreshEvent;

		protected override void OnRefresh(AsyncStatus status) {
			log.Debug("OnRefresh");
			try {
				base.OnRefresh(status);

				// Null until a results view registers through RegisterOnRefresh; the AsyncStatus
				// is passed as the sender.
				if (RefreshEvent != null) {
					RefreshEvent(status, EventArgs.Empty);
				}
			} catch (Exception x) {
				ShowExceptionAsync(x, "OnRefresh");
			}
		}

		private void ShowExceptionAsync(Exception e, string outerErrorMessage) {
			// When a refresh fails, the node's children are replaced by one error node.
			Children.Clear();
			Children.Insert(0, Utils.MakeErrorNode(log, e, outerErrorMessage));
		}

		private void ShowExceptionSync(Exception e, string outerErrorMessage) {
			ExceptionMessageBoxWrapper.Show(e, outerErrorMessage, log, SnapIn.Console);
		}

		#endregion
	}
}
