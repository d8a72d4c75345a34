/*
 * Shows the tokens that the view description's TokensListData supplies as rows of an MMC report
 * list and rebuilds the Actions pane and the shared selection data each time the selection
 * changes. Each selection action is a SyncAction whose Tag holds a TokensAction delegate.
 * OnSyncSelectionAction calls that delegate with the current selection and then calls Reload, so
 * after any action, even one that failed, the list is fresh and nothing is selected. OnInitialize
 * hooks the data's refresh event and the snap-in's SelectScopeNodeEvent, and OnShutdown unhooks
 * both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.ManagementConsole;
using Microsoft.Win32;
using log4net;
using GalteMex.ActiveDirectory.GUI;
using GalteMex.ActiveDirectory.Library;
using GalteMex.ActiveDirectory.Library.Licensing;
using GalteMex.ActiveDirectory.MMCv2.Core;

namespace GalteMex.ActiveDirectory.MMCv2
{
	/// <summary>
	/// Result pane of a tokens container or of a search: one row per token (TokensListData in the view
	/// description's tag), with the selection's actions (assign, unassign, enable, disable, PIN, comments, delete)
	/// and Cut, which publishes the selected tokens' DNs for a move. Reloads on the owner's RefreshEvent, and
	/// while shown follows the snap-in's SelectScopeNodeEvent as MessageViewThatSelectsScopeNodes does.
	/// </summary>
	class TokensListView : MmcListView
	{
		static ILog log = LogManager.GetLogger(typeof(TokensListView));

		/// <summary>
		/// showTempTokenAlert puts alertContent directly in front of tempToken, with no separator
		/// between them.
		/// </summary>
		internal class TempTokenParams
		{
			public string tempToken;
			public string alertContent;
		}

		/// <summary>
		/// Gets every selected token. Actions offered only for a single selection use tokens[0].
		/// </summary>
		delegate void TokensAction(IToken[] tokens);

		/// <summary>
		/// Set once from ViewDescriptionTag in OnInitialize. Every later method reads it.
		/// </summary>
		TokensListData data;
		/// <summary>
		/// Kept in a field because DeregisterOnRefresh in OnShutdown needs this same delegate
		/// instance. A new anonymous delegate would not match it.
		/// </summary>
		EventHandler refreshHandler;
		/// <summary>
		/// True from OnShow until OnHide or OnShutdown. Only then does the view follow scope-node
		/// selection.
		/// </summary>
		bool _shown;

		public TokensListView() { }

		protected override void OnInitialize(AsyncStatus status)
		{
			base.OnInitialize(status);
			// The cast throws unless the tag is a TokensListData.
			data = (TokensListData)ViewDescriptionTag;
			DescriptionBarText = data.DescriptionBarText;
			Mode = MmcListViewMode.Report;
			// Column 0 already exists. The six columns added next must stay in the same order as
			// the sub-items that Reload adds.
			Columns[0].Title = "Token";
			Columns[0].SetWidth(180);
			foreach (string title in new[] { "Type", "Assigned to", "Additional user", "Status", "PIN", "Description" })
				Columns.Add(new MmcListViewColumn(title));

			// The New menu is added only when there is a menu factory and a configuration set, and
			// the user has the modify-container permission.
			if (data.MakeNewMenu != null && data.confSet != null && MTPerms.get(data.confSet).hasModifyContainerPermission)
				ActionsPaneItems.Add(data.MakeNewMenu());

			refreshHandler = delegate { Reload(); };
			data.RegisterOnRefresh(refreshHandler);
			GalteMexADUCExtension snapin = SnapIn as GalteMexADUCExtension;
			if (snapin != null)
				snapin.SelectScopeNodeEvent += snapin_SelectScopeNodeEvent;
			// First fill of the list. Later fills come from refresh events, actions and OnCut.
			Reload();
		}

		protected override void OnShow()
		{
			_shown = true;
			base.OnShow();
		}

		protected override void OnHide()
		{
			_shown = false;
			base.OnHide();
		}

		protected override void OnShutdown(SyncStatus status)
		{
			_shown = false;
			base.OnShutdown(status);
			// Unhooking here stops refresh events from reloading a view that has been shut down.
			data.DeregisterOnRefresh(refreshHandler);
			GalteMexADUCExtension snapin = SnapIn as GalteMexADUCExtension;
			if (snapin != null)
				snapin.SelectScopeNodeEvent -= snapin_SelectScopeNodeEvent;
		}

		private void snapin_SelectScopeNodeEvent(object sender, EventArgs e)
		{
			// A hidden view leaves the scope selection alone.
			if (_shown)
				this.SelectScopeNode((ScopeNode)sender);
		}

		/// <summary>Lists the tokens afresh from the directory; the selection is dropped.</summary>
		private void Reload()
		{
			// SelectionData is cleared as well, because the nodes it described are gone.
			ResultNodes.Clear();
			SelectionData.Clear();
			try
			{
				// If the listing throws part-way, the rows added so far stay and the error is
				// shown.
				foreach (IToken t in data.GetTokens())
				{
					ResultNode n = new ResultNode { DisplayName = t.DisplayName, ImageIndex = Utils.GetTokenIconId(t), Tag = t };
					// These values fill the columns in order. The user columns show FullText, or
					// the raw user ID when FullText is null. Any null value becomes an empty
					// string.
					foreach (string s in new[] {
						t.FriendlyTokenType,
						t.IsAssigned ? (t.AssignedUser.FullText ?? t.AssignedUserId) : "",
						t.IsAdditionalAssigned ? (t.AdditionalAssignedUser.FullText ?? t.AdditionalAssignedUserId) : "",
						t.IsDisabled ? "Disabled: " + t.ReasonDisabled : "Enabled",
						t.IsPinSet ? "Set" : "",
						t.Description })
						n.SubItemDisplayNames.Add(s ?? "");
					ResultNodes.Add(n);
				}
			}
			catch (Exception e)
			{
				ExceptionMessageBoxWrapper.Show(e, "Failed to list the tokens", log, SnapIn.Console);
			}
		}

		private IToken[] SelectedTokens
		{
			// Reload puts each token in its node's Tag. Nodes without a token are dropped.
			get { return SelectedNodes.Select(n => n.Tag).OfType<IToken>().ToArray(); }
		}

		protected override void OnSelectionChanged(SyncStatus status)
		{
			IToken[] tokens = SelectedTokens;
			SelectionData.BeginUpdates();
			try
			{
				// With no selection, no actions and no shared data are offered.
				if (tokens.Length == 0)
				{
					SelectionData.Clear();
					return;
				}
				// For example, two tokens give "dn1\ndn2". The string is published as UTF-16 bytes
				// under the GalteMex_Token_DNs format for a paste target.
				string dns = string.Join("\n", tokens.Select(t => t.DistinguishedName));
				WritableSharedData shared = new WritableSharedData();
				shared.Add(new WritableSharedDataItem("GalteMex_Token_DNs", false));
				shared.GetItem("GalteMex_Token_DNs").SetData(Encoding.Unicode.GetBytes(dns));
				// The second argument marks a multiple selection when more than one token is
				// selected.
				SelectionData.Update(new TokensSelectionObject(this, dns, SelectedNodes.ToArray()), tokens.Length > 1, null, shared);

				MTPermissions perms = MTPerms.get(data.confSet);
				bool single = tokens.Length == 1;
				// As for mobile soft tokens: where a PIN is required on assignment, assigning needs the PIN permission.
				bool canAssign = !Utils.GetPINRequiredSetting(data.confSet) || perms.hasSetResetPINPermission;
				List<ActionsPaneItem> items = new List<ActionsPaneItem>();
				// Assign needs exactly one token that can be assigned and has no user yet.
				if (single && canAssign && tokens[0].IsAssignable && !tokens[0].IsAssigned)
					items.Add(MakeAction("Assign...", "Assign the token to a user", Assign));
				if (single && canAssign && tokens[0].IsAssigned && !tokens[0].IsAdditionalAssigned)
					items.Add(MakeAction("Assign additional user...", "Let a second user log on with the token", AdditionalAssign));
				// These actions appear if at least one selected token qualifies. Each handler
				// filters again, so tokens that do not qualify are skipped.
				if (tokens.Any(t => t.IsAssigned))
					items.Add(MakeAction("Unassign", "Remove the token's user", Unassign));
				if (tokens.Any(t => t.IsAdditionalAssigned))
					items.Add(MakeAction("Unassign additional user", "Remove the token's additional user", AdditionalUnassign));
				if (tokens.Any(t => t.IsDisabled))
					items.Add(MakeAction("Enable", "Enable the token", Enable));
				if (tokens.Any(t => !t.IsDisabled))
					items.Add(MakeAction("Disable...", "Disable the token, giving a reason", Disable));
				// Set PIN is offered for any selection when the user has the PIN permission, and
				// it sets the same PIN on every selected token.
				if (perms.hasSetResetPINPermission)
				{
					items.Add(MakeAction("Set PIN...", "Set the token's PIN", SetPin));
					if (tokens.Any(t => t.IsPinSet))
						items.Add(MakeAction("Clear PIN", "Remove the token's PIN", ClearPin));
				}
				if (single)
					items.Add(MakeAction("Comments...", "Edit the token's description and note", SetComments));
				// Delete is offered for every non-empty selection, with no permission check here.
				items.Add(new ActionSeparator());
				items.Add(MakeAction("Delete", "Delete the token", Delete));
				SelectionData.ActionsPaneItems.Clear();
				SelectionData.ActionsPaneItems.AddRange(items.ToArray());
				// Moving tokens (cut here, paste on a container) needs the same permission as moving containers.
				SelectionData.EnabledStandardVerbs = data.IgnoreCut || !perms.hasModifyContainerPermission ? StandardVerbs.None : StandardVerbs.Cut;
			}
			finally
			{
				// This runs in finally, so EndUpdates also happens on the early return for an
				// empty selection.
				SelectionData.EndUpdates();
			}
		}

		private static SyncAction MakeAction(string name, string description, TokensAction action)
		{
			// OnSyncSelectionAction casts Tag back to TokensAction and calls it.
			return new SyncAction(name, description) { Checked = false, Tag = action };
		}

		protected override void OnSyncSelectionAction(SyncAction action, SyncStatus status)
		{
			// Guards against a null DisplayName when the name is logged and used in the error
			// title.
			string title = action.DisplayName ?? "";
			log.Debug("OnSyncSelectionAction: " + title);
			try
			{
				((TokensAction)action.Tag)(SelectedTokens);
			}
			catch (Exception e)
			{
				// TrimEnd drops the ellipsis, so "Disable..." becomes "Error executing action
				// Disable".
				ExceptionMessageBoxWrapper.Show(e, "Error executing action " + title.TrimEnd('.'), log, SnapIn.Console);
			}
			// Reloads even after a failure, because a multi-token action may have changed some
			// tokens before it threw.
			Reload();
		}

		/// <summary>View actions (the New menu) carry the node's NodeActionDelegate.</summary>
		protected override void OnSyncAction(SyncAction action, SyncStatus status)
		{
			try
			{
				((NodeActionDelegate)action.Tag)(status);
			}
			catch (Exception e)
			{
				// View actions do not change the rows, so there is no Reload here.
				ExceptionMessageBoxWrapper.Show(e, "Error executing action " + (action.DisplayName ?? "").TrimEnd('.'), log, SnapIn.Console);
			}
		}

		/// <summary>The cut tokens were moved by a paste elsewhere.</summary>
		protected override void OnCut(AsyncStatus status)
		{
			// The moved tokens have left this container, so the list is fetched again.
			Reload();
		}

		private bool AllowAssignment()
		{
			LicensingStatus ls;
			// When licensing refuses a new assignment, the warning is shown and nothing is
			// assigned.
			if (LicensingNode.AllowNewTokenAssignment(out ls))
				return true;
			LicensingNode.ShowDisallowedWarning(ls, SnapIn);
			return false;
		}

		private void Assign(IToken[] tokens)
		{
			// OnSelectionChanged offers Assign only for a single token, so tokens[0] is the whole
			// selection.
			AssignTo(tokens[0], false);
		}

		private void AdditionalAssign(IToken[] tokens)
		{
			AssignTo(tokens[0], true);
		}

		private void AssignTo(IToken token, bool additional)
		{
			if (!AllowAssignment())
				return;
			PickedUser user = Utils.ShowPickUserDialog(SnapIn, false);
			if (user == null)
				return;
			string pin = null;
			// The PIN is asked for before anything is assigned, so cancelling leaves the token
			// untouched. An additional user is never asked for a PIN.
			if (!additional && Utils.GetPINRequiredSetting(data.confSet))
			{
				pin = AskForPin();
				if (pin == null)
					return;
			}
			if (additional)
			{
				// A picked directory user is assigned by GUID. A raw user name has no GUID, so it
				// is assigned by account name.
				if (user.GUID != null) token.AdditionalAssignTo(user.GUID.Value); else token.AdditionalAssignTo(user.AccountName);
			}
			else
			{
				if (user.GUID != null) token.AssignTo(user.GUID.Value); else token.AssignTo(user.AccountName);
			}
			// The PIN is set only after the assignment has succeeded.
			if (pin != null)
				token.SetPin(pin, ReversiblePins);
		}

		/// <summary>Asks first unless the user turned the prompt off (MiscPage: HKCU "Prompt for Unassign" = "no").</summary>
		private bool ConfirmUnassign(int count)
		{
			// If the key is missing, the user is asked.
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\GalteMex\\MMC Snap-In"))
			{
				// Only the exact, case-sensitive string "no" skips the question. Any other value
				// or type still asks.
				if (key != null && "no".Equals(key.GetValue("Prompt for Unassign")))
					return true;
			}
			// For example, 1 gives "unassign 1 token?" and 3 gives "unassign 3 tokens?".
			return Confirm(string.Format("Are you sure you want to unassign {0} token{1}?", count, count == 1 ? "" : "s"));
		}

		private void Unassign(IToken[] tokens)
		{
			// Only assigned tokens are counted, so the number in the question matches the tokens
			// changed.
			IToken[] assigned = tokens.Where(t => t.IsAssigned).ToArray();
			if (ConfirmUnassign(assigned.Length))
				foreach (IToken t in assigned)
					t.Unassign();
		}

		private void AdditionalUnassign(IToken[] tokens)
		{
			IToken[] assigned = tokens.Where(t => t.IsAdditionalAssigned).ToArray();
			if (ConfirmUnassign(assigned.Length))
				foreach (IToken t in assigned)
					t.AdditionalUnassign();
		}

		private void Enable(IToken[] tokens)
		{
			foreach (IToken t in tokens.Where(t => t.IsDisabled))
				t.Enable();
		}

		private void Disable(IToken[] tokens)
		{
			// new string[1] starts the reason field empty, because TextPrompt turns null into "".
			using (TextPrompt dlg = new TextPrompt("Disable Token", new[] { "txtReason" }, new[] { "Reason:" }, new string[1]))
			{
				if (SnapIn.Console.ShowDialog(dlg) != DialogResult.OK)
					return;
				// The same reason goes to every selected token that is still enabled.
				foreach (IToken t in tokens.Where(t => !t.IsDisabled))
					t.Disable(dlg.Values[0]);
			}
		}

		private bool ReversiblePins
		{
			get
			{
				// Read again each time it is used. A first byte of 1 means PINs are stored
				// reversibly. A missing or empty value means they are not.
				byte[] v = data.confSet.GetPublicSetting("ReversableEncryptionPINs");
				return v != null && v.Length > 0 && v[0] == 1;
			}
		}

		private string AskForPin()
		{
			using (SetPinDialog dlg = new SetPinDialog())
				return SnapIn.Console.ShowDialog(dlg) == DialogResult.OK ? dlg.NewPIN : null;
		}

		private void SetPin(IToken[] tokens)
		{
			string pin = AskForPin();
			if (pin != null)
				foreach (IToken t in tokens)
					t.SetPin(pin, ReversiblePins);
		}

		private void ClearPin(IToken[] tokens)
		{
			// Only tokens that have a PIN are cleared.
			foreach (IToken t in tokens.Where(t => t.IsPinSet))
				t.ClearPin();
		}

		private void SetComments(IToken[] tokens)
		{
			IToken t = tokens[0];
			// The fields start with the token's current description and note. OK overwrites both.
			using (TextPrompt dlg = new TextPrompt("Token Comments", new[] { "txtDescription", "txtNote" }, new[] { "Description:", "Note:" }, new[] { t.Description, t.GetNote() }))
			{
				if (SnapIn.Console.ShowDialog(dlg) == DialogResult.OK)
					t.SetComments(dlg.Values[0], dlg.Values[1]);
			}
		}

		private void Delete(IToken[] tokens)
		{
			// The count covers every selected token, and every one of them is deleted.
			if (Confirm(string.Format("Are you sure you want to delete {0} token{1}?", tokens.Length, tokens.Length == 1 ? "" : "s")))
				foreach (IToken t in tokens)
					t.Delete();
		}

		private bool Confirm(string text)
		{
			Microsoft.ManagementConsole.Advanced.MessageBoxParameters p = new Microsoft.ManagementConsole.Advanced.MessageBoxParameters();
			p.Buttons = MessageBoxButtons.YesNo;
			p.Caption = "GalteMex";
			// No is the default button, so pressing Enter does not confirm.
			p.DefaultButton = MessageBoxDefaultButton.Button2;
			p.Icon = MessageBoxIcon.Question;
			p.Text = text;
			return SnapIn.Console.ShowDialog(p) == DialogResult.Yes;
		}

		/// <summary>Tells the temporary access code that was just created.</summary>
		internal static void showTempTokenAlert(TempTokenParams p, Microsoft.ManagementConsole.Advanced.Console console)
		{
			Microsoft.ManagementConsole.Advanced.MessageBoxParameters pars = new Microsoft.ManagementConsole.Advanced.MessageBoxParameters();
			pars.Buttons = MessageBoxButtons.OK;
			pars.Caption = "GalteMex - Temporary access code";
			pars.Icon = MessageBoxIcon.Information;
			// alertContent comes first, so it should end with its own separator before the code.
			pars.Text = p.alertContent + p.tempToken;
			console.ShowDialog(pars);
		}

		/// <summary>A span in words, e.g. 1800 gives "30 minutes" and 90061 "1 day, 1 hour, 1 minute, 1 second".</summary>
		internal static string formTime(uint seconds)
		{
			// Days are not capped, so 3600 gives "1 hour" and 0 gives "0 seconds".
			TimeSpan t = TimeSpan.FromSeconds(seconds);
			var parts = new List<string>();
			foreach (var p in new[] { Tuple.Create(t.Days, "day"), Tuple.Create(t.Hours, "hour"), Tuple.Create(t.Minutes, "minute"), Tuple.Create(t.Seconds, "second") })
				if (p.Item1 > 0)
					parts.Add(string.Format("{0} {1}{2}", p.Item1, p.Item2, p.Item1 == 1 ? "" : "s"));
			return parts.Count == 0 ? "0 seconds" : string.Join(", ", parts);
		}

		/// <summary>A few text fields, named for scripting, whose texts are Values after OK.</summary>
		class TextPrompt : InputDialog
		{
			readonly TextBox[] boxes;

			internal TextPrompt(string title, string[] names, string[] labels, string[] values) : base(title)
			{
				// labels[i] and values[i] pair with names[i], so both arrays must be at least as
				// long as names.
				boxes = names.Select((n, i) => AddRow(labels[i], new TextBox { Name = n, Text = values[i] ?? "" })).ToArray();
			}

			/// <summary>
			/// Read from the boxes each time, so after OK this holds the texts as the user left
			/// them.
			/// </summary>
			public string[] Values { get { return boxes.Select(b => b.Text).ToArray(); } }
		}
	}
}
