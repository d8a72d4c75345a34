/*
 * Shares one licensing status through static fields and shows it as an MMC scope node with a form
 * view. The constructor sets ConfigSet, which the static methods need. Each Allow method, the nag
 * and Refresh first re-read the stored status through Licensing, also updating it for enterprise
 * admins, then act on _latestStatus.
 */
using GalteMex.ActiveDirectory.Library;
using Microsoft.ManagementConsole;
using log4net;
using GalteMex.ActiveDirectory.Library.Licensing;
using System;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.MMCv2.Core;

namespace GalteMex.ActiveDirectory.MMCv2.Core
{
	/// <summary>
	/// Carried in the view description Tag so that LicenseFormView can get the root tokens
	/// container when MMC creates it.
	/// </summary>
	class LicensingNodeViewDescription
	{
		public TokensContainer RootTokensContainer { get; private set; }
		public LicensingNodeViewDescription(TokensContainer RootTokensContainer)
		{
			this.RootTokensContainer = RootTokensContainer;
		}
	}

	class LicensingNode : ScopeNode
	{
		static ILog log = LogManager.GetLogger(typeof (LicensingNode));
		
		/// <summary>
		/// Shared by every node and caller; null means no status is known, which the Allow methods
		/// treat as allowed.
		/// </summary>
		static private volatile LicensingStatus _latestStatus = null;
		public static volatile GalteMexConfigurationSet ConfigSet = null;
		
		private static void RefreshLicenseStatusIfWarning()
		{
			// shouldUpdate is always true, so the status is re-read on every call.
			bool shouldUpdate = true;
			if (shouldUpdate)
			{
				log.Debug("refreshing licensing status");
				Licensing licensing = new Licensing(ConfigSet);
				// ConfigSet must already be set, or this line throws NullReferenceException.
				if (ConfigSet.Connection.AmEnterpriseAdmin())
				{
					log.Debug("am an ADAM administator - actually updating licensing status too..");
					licensing.UpdateLicensingStatus();
				}
				_latestStatus = licensing.GetStoredLicensingStatus();
				log.DebugFormat("   _latestStatus = {0}", _latestStatus);
			}
		}

		public static bool AllowNewTokenAssignment(out LicensingStatus status)
		{
			RefreshLicenseStatusIfWarning();
			status = _latestStatus;
			// Example: with no stored status this returns true and status is null, so callers must
			// check status before showing it.
			if (_latestStatus == null)
				return true;
			bool result = _latestStatus.ShouldAllowAnotherAssignment();
			return result;
		}

		public static bool AllowImport(out LicensingStatus status)
		{
			RefreshLicenseStatusIfWarning();
			status = _latestStatus;
			if (_latestStatus == null)
				return true;
			bool result = _latestStatus.ShouldAllowTokenOrKekImport();
			return result;
		}
		
		public static void ShowDisallowedWarning(LicensingStatus licensingStatus, NamespaceSnapInBase snapin)
		{
			Microsoft.ManagementConsole.Advanced.MessageBoxParameters parameters = new Microsoft.ManagementConsole.Advanced.MessageBoxParameters();
			parameters.Buttons = MessageBoxButtons.OK;
			parameters.Caption = "GalteMex - " + (licensingStatus.ShortMessage ?? "");
			parameters.DefaultButton = MessageBoxDefaultButton.Button3;
			parameters.Icon = MessageBoxIcon.Warning;
			parameters.Text = licensingStatus.Message;
			snapin.Console.ShowDialog(parameters);
		}

		public static void ShowLicenseWarningOrNag(Microsoft.ManagementConsole.Advanced.Console console)
		{
			RefreshLicenseStatusIfWarning();
			if (_latestStatus == null)
				return;
			if (_latestStatus.GetUiSeverity() != LicensingStatus.Severity.NONE)
			{
				// Example: ShortMessage "Expired" gives "Your current licensing status
				// is:\n\nExpired."; Trim drops trailing whitespace before the period check.
				string msg = "Your current licensing status is:\n\n" + _latestStatus.ShortMessage;
				msg = msg.Trim();
				if (!msg.EndsWith("."))
					msg += ".";
				MessageBoxIcon icon;
				switch (_latestStatus.GetUiSeverity())
				{
					case LicensingStatus.Severity.WARNING:
						icon = MessageBoxIcon.Warning;
						break;
					default:
						icon = MessageBoxIcon.Error;
						break;
				}
				// NagMessageBox is given 10 seconds when ShouldDoUiNag is true, else 0.
				int nagSeconds = _latestStatus.ShouldDoUiNag() ? 10 : 0;
				using (NagMessageBox dialog = new NagMessageBox(msg, icon, nagSeconds))
					console.ShowDialog(dialog);
			}
		}

		private void Refresh()
		{
			try
			{
				log.DebugFormat("Refresh");
				RefreshLicenseStatusIfWarning();
				// A null status throws NullReferenceException here; it is logged and rethrown, and
				// the constructor turns it into an error view.
				DisplayName = "Licensing - " + _latestStatus.ShortMessage;

				switch (_latestStatus.GetUiSeverity())
				{
					case LicensingStatus.Severity.WARNING:
						ImageIndex = SnapInIcons.warning;
						break;
					case LicensingStatus.Severity.ERROR:
						ImageIndex = SnapInIcons.error;
						break;
					case LicensingStatus.Severity.NONE:
						ImageIndex = SnapInIcons.ok;
						break;
					default:
						throw new System.InvalidOperationException("GetUiSeverity() result not handled in LicensingNode.Refresh: " + _latestStatus.GetUiSeverity());
				}
				// NeverRun overrides the severity icon with the clock icon, and the selected icon
				// follows whichever was chosen.
				if (_latestStatus.State == LicensingStatus.States.NeverRun)
					ImageIndex = SnapInIcons.clock;
				SelectedImageIndex = ImageIndex;
				
				DisplayName = "Licensing - " + _latestStatus.ShortMessage;
			}
			catch (System.Exception ex)
			{
				log.Error("Refresh", ex);
				throw;
			}
		}

		public LicensingNode(LicensingStatus licensingStatus, TokensContainer rootTokensContainer)
			: base(true)
		{
			try
			{
				// Seeds the shared status, but Refresh re-reads it at once; the argument still
				// names the view.
				_latestStatus = licensingStatus;
				// Sets the static ConfigSet that every Allow and Show method relies on.
				ConfigSet = rootTokensContainer.Partition.ConfigSet;
				Refresh();
				Children.Clear();
				ActionsPaneItems.Clear();
				EnabledStandardVerbs = StandardVerbs.None;
			
				FormViewDescription viewDetails = new FormViewDescription();
				viewDetails.DisplayName = licensingStatus.ShortMessage;
				viewDetails.ViewType = typeof(FormView);
				viewDetails.ControlType = typeof(LicenseFormView);
				viewDetails.Tag = new LicensingNodeViewDescription(rootTokensContainer);
				ViewDescriptions.Clear();
				ViewDescriptions.Add(viewDetails);
				ViewDescriptions.DefaultIndex = 0;
				
				log.InfoFormat("added view: {0}", viewDetails.DisplayName);
			}
			catch (System.Exception ex)
			{
				// On any failure the node gets a message view with the exception text; the
				// exception is not rethrown.
				DisplayName = "Licensing - Error";
				log.Error("LicensingNode", ex);
				MessageViewDescription viewMessageError = new MessageViewDescription("Error", ex.ToString(), MessageViewIcon.Error);
				viewMessageError.DisplayName = "Error";
				ViewDescriptions.Add(viewMessageError);
			}
	   }
	}
}
