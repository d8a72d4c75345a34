/*
 * Shared snap-in helpers: directory picker dialogs, an error scope node, a choice of token icon
 * and a read of the PIN setting. Each public picker overload wraps its host, which is a window
 * owner, a property sheet or the snap-in console, in a RunPicker. One private method per picker
 * kind then runs the same CObjectPickerDlg flow. These methods return null when the dialog is not
 * confirmed with OK or gives an empty path; otherwise they copy the picked object's fields into
 * the result.
 */
using System;
using GalteMex.ActiveDirectory.Library;
using GalteMex.ActiveDirectory.GUI;
using Microsoft.ManagementConsole;
using Microsoft.ManagementConsole.Advanced;
using System.Windows.Forms;
using log4net;

namespace GalteMex.ActiveDirectory.MMCv2 {
	static class Utils {
		private static readonly ILog log = LogManager.GetLogger(typeof(Utils));

		/// <summary>
		/// Shows the given picker modally through whichever host the caller has and returns the
		/// dialog result.
		/// </summary>
		private delegate DialogResult RunPicker(CommonDialog picker);

		public static PickedUser ShowPickUserDialog(IWin32Window owner, bool allowGroups) {
			return ShowPickUserDialog(
				delegate(CommonDialog picker) {
					return picker.ShowDialog(owner);
				}, allowGroups);
		}

		public static PickedUser ShowPickUserDialog(PropertySheet sheet, bool allowGroups) {
			return ShowPickUserDialog(
				sheet.ShowDialog, allowGroups);
		}
		/// <summary>
		/// Only this overload passes the console, so in raw-name mode the free-text dialog is also
		/// shown through MMC; the other overloads show it with no owner.
		/// </summary>
		public static PickedUser ShowPickUserDialog(NamespaceSnapInBase snapin, bool allowGroups) {
			return ShowPickUserDialog(
				delegate(CommonDialog picker) {
					return snapin.Console.ShowDialog(picker);
				}, allowGroups, snapin.Console);
		}

		public static PickedUser ShowPickAllDialog(IWin32Window owner) {
			return ShowPickAllDialog(
				delegate(CommonDialog picker) {
					return picker.ShowDialog(owner);
				});
		}

		public static PickedUser ShowPickAllDialog(PropertySheet sheet) {
			return ShowPickAllDialog(
				sheet.ShowDialog);
		}
		public static PickedUser ShowPickAllDialog(NamespaceSnapInBase snapin) {
			return ShowPickAllDialog(
				delegate(CommonDialog picker) {
					return snapin.Console.ShowDialog(picker);
				});
		}


		/// <summary>
		/// name receives the picked group's account name only when a GUID is returned; on cancel or
		/// an empty path it keeps its value.
		/// </summary>
		public static Guid? ShowPickGroupDialog(IWin32Window owner, ref String name) {
			return ShowPickGroupDialog(
				delegate(CommonDialog picker) {
					return picker.ShowDialog(owner);
				}, ref name);
		}

		public static Guid? ShowPickGroupDialog(PropertySheet sheet, ref String name) {
			return ShowPickGroupDialog(
				sheet.ShowDialog, ref name);
		}
		public static Guid? ShowPickGroupDialog(NamespaceSnapInBase snapin, ref String name) {
			return ShowPickGroupDialog(
				delegate(CommonDialog picker) {
					return snapin.Console.ShowDialog(picker);
				}, ref name);
		}


		private static Guid? ShowPickGroupDialog(RunPicker runner, ref String name) {
			// The using block disposes the picker on every path, including the early null returns.
			using (CObjectPickerDlg picker = new CObjectPickerDlg(true, false)) {
				DialogResult dr = runner(picker);
				if (dr != DialogResult.OK)
					return null;
				String path = picker.GetObjectPath();
				if (path.Length == 0)
					return null;
				Guid guid = picker.GetObjectGuid();
				name = picker.GetObjectAccountName();
				log.DebugFormat("got group guid: {0}", guid);
				return guid;
			}
		}

		private static PickedUser ShowPickAllDialog(RunPicker runner) {
			// Builds its result the same way as the directory branch of the user picker, but calls
			// the four-argument picker constructor.
			using (CObjectPickerDlg picker = new CObjectPickerDlg(true, true, true, true)) {
				DialogResult dr = runner(picker);
				if (dr != DialogResult.OK)
					return null;
				String path = picker.GetObjectPath();
				if (path.Length == 0)
					return null;
				Guid guid = picker.GetObjectGuid();
				Byte[] sid = picker.GetObjectSID().ToBytes();
				String acctName = picker.GetObjectAccountName();
				// Combines CN and account name, e.g. CN "Ann Lee" with account "alee" gives "Ann
				// Lee (alee)".
				String displayName = picker.GetObjectCN() + " (" + picker.GetObjectAccountName() + ")"; ;
				String email = picker.GetObjectEmail();
				String mobile = picker.GetObjectMobile();
				PickedUser picked = new PickedUser { AccountName = acctName, DisplayName = displayName, GUID = guid, SID = sid, Email = email, Mobile = mobile, };
				log.DebugFormat("got user info for {0}: {1}", path, picked);
				return picked;
			}
		}

		/// <summary>
		/// A RawUsernames value other than 0 under HKLM\Software\GalteMex swaps the directory
		/// picker for a free-text name dialog. A missing key or value leaves the picker in use.
		/// </summary>
		private static PickedUser ShowPickUserDialog(RunPicker runner, bool allowGroups, Microsoft.ManagementConsole.Advanced.Console console = null) {
			Microsoft.Win32.RegistryKey galtemexRegKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\GalteMex");
			int rawNames = 0;
			if (galtemexRegKey != null) {
				// The unboxing cast needs the value stored as a DWORD; the default of 0 covers a
				// key that exists without the value.
				rawNames = (int)galtemexRegKey.GetValue("RawUsernames", 0);
			}
			if (rawNames == 0) {
				using (CObjectPickerDlg picker = new CObjectPickerDlg(allowGroups, true)) {
					DialogResult dr = runner(picker);           //modal parent w32 UI recommended to work around MMC bug
					if (dr != DialogResult.OK)
						return null;
					String path = picker.GetObjectPath();
					if (path.Length == 0)
						return null;
					Guid guid = picker.GetObjectGuid();
					Byte[] sid = picker.GetObjectSID().ToBytes();
					String acctName = picker.GetObjectAccountName();
					String displayName = picker.GetObjectCN() + " (" + picker.GetObjectAccountName() + ")"; ;
					String email = picker.GetObjectEmail();
					String mobile = picker.GetObjectMobile();
					PickedUser pickedUser = new PickedUser { AccountName = acctName, DisplayName = displayName, GUID = guid, SID = sid, Email = email, Mobile = mobile, };
					log.DebugFormat("got user info for {0}: {1}", path, pickedUser);
					return pickedUser;
				}
			} else {
				Misc_controls.SetRawUsername raw = new Misc_controls.SetRawUsername();
				DialogResult dr;
				// Without a console the free-text dialog is shown with no owner.
				if (console == null) {
					dr = raw.ShowDialog();
				} else {
					dr = console.ShowDialog(raw);
				}
				if (dr != DialogResult.OK)
					return null;
				String rawName = raw.GetRawUsername();
				// Only the typed text is known in this mode, so GUID and SID are null and Mobile
				// is not set; a caller that reads SID gets null here.
				PickedUser pickedUser = new PickedUser { AccountName = rawName, DisplayName = rawName, GUID = null, SID = null, Email = "" };
				return pickedUser;
			}
		}

		/// <summary>
		/// A null message becomes an empty string before logging and display. The node shows the
		/// full exception text in a message view, and its action copies that same text, held in the
		/// action's Tag, to the clipboard.
		/// </summary>
		public static ScopeNode MakeErrorNode(log4net.ILog log, Exception e, string outerErrorMessage) {
			if (outerErrorMessage == null)
				outerErrorMessage = "";
			log.Error(outerErrorMessage, e);
			MessageViewDescription errorView = new MessageViewDescription(outerErrorMessage, e.ToString(), MessageViewIcon.Error);
			errorView.DisplayName = "Error";
			ScopeNode errorNode = new ScopeNode(true) {
				DisplayName = "Error: double-click to view or right-click to copy",
				ImageIndex = SnapInIcons.error,
				SelectedImageIndex = SnapInIcons.error
			};
			errorNode.ViewDescriptions.Add(errorView);
			SyncAction copyToClipboard = new SyncAction("Copy error to clipboard", "Copy error to clipboard") {
				Checked = false,
				Tag = e.ToString()
			};
			copyToClipboard.Triggered += new SyncAction.SyncActionEventHandler(delegate(object sender, SyncActionEventArgs args) {
				Clipboard.SetText((string)(args as SyncActionEventArgs).Action.Tag);
			});
			errorNode.ActionsPaneItems.Add(copyToClipboard);
			return errorNode;
		}

		/// <summary>
		/// The icon depends on whether a PIN is set, the token's type and whether it is disabled; a
		/// TokenWithLoadError gets the error icon in either PIN branch.
		/// </summary>
		public static int GetTokenIconId(IToken token) {
			if (!token.IsPinSet) {
				if (token is YubiKeyToken) {
					if (!token.IsDisabled) {
						return SnapInIcons.token_yubikey;
					} else {
						return SnapInIcons.token_yubikey_off;
					}
				} else if (token is MobileSoftToken) {
					// With no PIN set, a mobile token whose TimeStep is -1 gets the clock icon
					// whether or not it is disabled; the PIN branch below has no such check.
					if (token.TimeStep == -1) {
						return SnapInIcons.clock;
					}
					if (!token.IsDisabled) {
						return SnapInIcons.token_phone;
					} else {
						return SnapInIcons.token_phone_off;
					}
				} else if (token is TokenWithLoadError) {
					return SnapInIcons.error;
				} else {
					if (!token.IsDisabled) {
						return SnapInIcons.token_lcd;
					} else {
						return SnapInIcons.token_lcd_off;
					}
				}

			} else {
				if (token is YubiKeyToken) {
					if (!token.IsDisabled) {
						return SnapInIcons.token_yubikey_pin;
					} else {
						return SnapInIcons.token_yubikey_off_pin;
					}
				} else if (token is MobileSoftToken) {
					if (!token.IsDisabled) {
						return SnapInIcons.token_phone_pin;
					} else {
						return SnapInIcons.token_phone_off_pin;
					}
				} else if (token is TokenWithLoadError) {
					return SnapInIcons.error;
				} else {
					if (!token.IsDisabled) {
						return SnapInIcons.token_lcd_pin;
					} else {
						return SnapInIcons.token_lcd_off_pin;
					}
				}
			}
		}

		internal static bool GetPINRequiredSetting(GalteMexConfigurationSet configSet) {
			Byte[] val = configSet.GetPublicSetting("PINRequiredWhenAssigningTokenByADUI");
			// True only for a single byte equal to 1, e.g. {1} is true while {1,0}, {2} or a null
			// value is false.
			bool pinRequired = (val != null && val.Length == 1 && val[0] == 1);
			return pinRequired;
		}

	}
}
