// The snap-in's small own types that its callers name: page and container contracts, action delegates, the
// error view's parameters, the picked user, a rate limit rule and the software-encryption states.
using System;
using Microsoft.ManagementConsole;

namespace GalteMex.ActiveDirectory.MMCv2
{
	/// <summary>A control shown as a property page through TokenPropertyPage.</summary>
	public interface IPropertyPageControl
	{
		TokenPropertyPage page { get; set; }
		string MMCGetTitle();
		void OnMMCInitialise();
		/// <summary>False keeps the sheet open.</summary>
		bool OnMMCApply();
	}

	/// <summary>What a tokens node shows: its container and the node's name.</summary>
	interface IContainerProvider
	{
		Library.TokensContainer ThisContainer { get; }
		string DisplayName { get; }
	}

	/// <summary>Carried in an action's Tag and called by the owner's OnSyncAction.</summary>
	delegate void NodeActionDelegate(SyncStatus status);

	/// <summary>Called by RootErrorView when its action button is pressed, with the view it sits in.</summary>
	delegate void OnErrorViewAction(SyncAction action, FormView view);

	/// <summary>Tag of the root's error view: what failed and the one action that may resolve it.</summary>
	class ErrorViewParams
	{
		public Exception Exception;
		public string Message;
		public string ShortMessage;
		public SyncAction Action;
		public OnErrorViewAction ActionDelegate;

		public override string ToString()
		{
			return string.Format("{0}: {1} [action {2}]", ShortMessage, Message, Action == null ? "none" : Action.DisplayName);
		}
	}

	/// <summary>A user or group chosen in a picker. GUID and SID are null for a raw user name.</summary>
	class PickedUser
	{
		public string AccountName { get; set; }
		public string DisplayName { get; set; }
		public string Email { get; set; }
		public string Mobile { get; set; }
		public Guid? GUID { get; set; }
		public byte[] SID { get; set; }

		public override string ToString()
		{
			return string.Format("{0} ({1}) guid={2} email={3} mobile={4}", DisplayName, AccountName, GUID, Email, Mobile);
		}
	}

	/// <summary>One rate-limiting rule: failures within time (seconds) lock out for lockoutSpan seconds (0 = permanent).</summary>
	class RateLimit
	{
		public int limitFailures;
		public int lockoutSpan;
		public int time;
	}

	/// <summary>State of the software encryption key shown on the Miscellaneous page.</summary>
	public enum SEStatus { Enabled, Disabled, Enabling, Disabling, Unknown, Illegal }
}
