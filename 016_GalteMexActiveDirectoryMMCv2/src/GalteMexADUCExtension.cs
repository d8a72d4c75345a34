/*
 * An MMC namespace extension that places one tokens node under the node it extends and fills it
 * through a six-step chain: directory object names from shared data, domain context, admin
 * instance, configuration set, partition for the domain, and root tokens container. Each step's
 * result is cached in a field, and AttemptLoad only computes steps whose field is null, so
 * clearing fields forces those steps to be rebuilt. On success the root node gets a containers
 * view. On any exception it gets an error view whose button runs a recovery action and then calls
 * AttemptLoad again. OnInitialize does the first load, and shared-data changes are ignored until
 * it has finished.
 */
using System;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;

using Microsoft.ManagementConsole;
using Microsoft.ManagementConsole.Advanced;

using log4net;

using GalteMex.ActiveDirectory.Library;
using GalteMex.ActiveDirectory.MMCv2.Core;
using GalteMex.ActiveDirectory.MMCv2.Resources;

namespace GalteMex.ActiveDirectory.MMCv2 {
	[SnapInSettings("{162A6317-DF4E-4c9c-86B8-2E5A97D6B754}",
			Description = "GalteMex Active Directory Users & Computers Extension",
			DisplayName = "Manage GalteMex 2FA tokens and associate them with Active Directory users",
			Vendor = "GalteMex Inc")]
	[ExtendsNodeType("{19195A5B-6DA0-11D0-AFD3-00C04FD930C9}")]
	[ExtendsNodeType("{F473C9EE-9923-405e-9473-7CB4B60C075B}")]
	[SnapInAbout("GalteMex.ActiveDirectory.MMCv2.dll",
			ApplicationBaseRelative = true,
			// display name is defined in resources
			DisplayNameId = 104,
			DescriptionId = 105,
			VendorId = 106,
			VersionId = 107,
			IconId = 1,
			LargeFolderBitmapId = 201,
			SmallFolderBitmapId = 202,
			SmallFolderSelectedBitmapId = 202,
			FolderBitmapsColorMask = 0)]
	public class GalteMexADUCExtension : NamespaceExtension {
		private static ILog log = LogManager.GetLogger(typeof(GalteMexADUCExtension));

        /// <summary>
        /// Signature of the recovery actions stored in an error view action's Tag and invoked by
        /// OnErrorViewAction before it reloads.
        /// </summary>
        private delegate void ErrorAction();

		/// <summary>
		/// Set only at the end of OnInitialize; while false, OnSharedDataChanged returns early
		/// because OnInitialize reads the shared data and loads by itself.
		/// </summary>
		private bool initialised;
		private TokensNode _rootNode;

        /// <summary>
        /// AttemptLoad builds each null step from the fields before it and reuses any step that is
        /// already set.
        /// </summary>
        private byte[] step1_DsObjectNames; // obtained from shared data
        private DomainContext step2_DomainContext; // info for one AD domain
        private GalteMexInstance step3_AdminInstance; // connected admin instance
        private GalteMexConfigurationSet step4_ConfigurationSet; // one set of GalteMex servers
        private GalteMexPartition step5_PartitionForDomain; // AD-related GalteMex servers
        private TokensContainer step6_RootTokensContainer; // user tokens

	    public GalteMexADUCExtension() {
            // this shared data item MUST be added in the ctor (before InitializeNamespace) in order to be received
            this.PrimaryNode.SharedData.Add(new SharedDataItem("DsObjectNames"));
		}

		protected override void OnInitialize() {
			// init the images that will be available in the scope pane and results pane
			using (Bitmap smallImages = new Bitmap(SnapInIcons.IconsSortedById.Count*16, 16)) {
				using (Graphics gr = Graphics.FromImage(smallImages)) {
					ResourceManager resources = Icons.ResourceManager;
					int idx = 0;
					foreach (string iconName in SnapInIcons.IconsSortedById) {
						Icon icon = (Icon)resources.GetObject(iconName);
						Rectangle rect = new Rectangle(idx*16, 0, 16, 16);
						gr.DrawIcon(icon, rect);
						idx++;
					}
					// The strip is added inside the using blocks, before the bitmap and graphics
					// are disposed.
					this.SmallImages.AddStrip(smallImages);
				}
			}

			_rootNode = new RootTokensNode();

			// make sure no other nodes are under primary root
			// (right-click New -> user apparently makes one
			this.PrimaryNode.Children.Clear();
			// Inserting at Count after Clear puts _rootNode at index 0, leaving it the only child.
			this.PrimaryNode.Children.Insert(this.PrimaryNode.Children.Count, _rootNode);

            // A null here leaves step1 null, and AttemptLoad then falls back to a default
            // DomainContext.
            byte[] dsObjectNames = (byte[])PrimaryNode.SharedData.GetItem("DsObjectNames").GetData();
            SetDsObjectNames(dsObjectNames);
            AttemptLoad();

			// This flag is set after the first load, so shared-data notifications that arrive
			// during OnInitialize are skipped; the load above already used the current data.
			this.initialised = true;
			log.Debug("v4 snapin initialised");
		}

		protected override void OnShutdown(AsyncStatus status) {
			log.Debug("OnShutdown");
		}

		protected override void OnSharedDataChanged(SharedDataItem item) {
			log.Debug("OnSharedDataChanged: " + item.ClipboardFormatId);

			if (this.initialised == false) {
				log.Debug("not initialised - deferring load until OnInitialize is called");
				return;
			}

            // A reload happens only when the new array differs from the cached one, for example
            // same length but one differing byte, which sets isChanged and breaks. An identical
            // array keeps every cached step.
            if (item.ClipboardFormatId == "DsObjectNames") {
                byte[] dsObjectNames = (byte[])item.GetData();
                bool isChanged = false;
                if (step1_DsObjectNames == null) {
                    isChanged = true;
                } else if (step1_DsObjectNames.Length != dsObjectNames.Length) {
                    isChanged = true;
                } else {
                    for (int i = 0; i < dsObjectNames.Length; i++) {
                        if (dsObjectNames[i] != step1_DsObjectNames[i]) {
                            isChanged = true;
                            break;
                        }
                    }
                }
                if (isChanged) {
                    SetDsObjectNames(dsObjectNames);
                    AttemptLoad();
                }
            }
		}

        /// <summary>
        /// Returns "Tokens" when the extended node's type equals the first GUID in ExtendsNodeType,
        /// otherwise "GalteMex 2FA"; it starts the root display name.
        /// </summary>
        private string NamePrefix {
            get {
                Guid nodeType = (Guid)PrimaryNode.NodeType;
                if (nodeType.Equals(new Guid("{19195A5B-6DA0-11D0-AFD3-00C04FD930C9}"))) {
                    return "Tokens";
                } else {
                    return "GalteMex 2FA";
                }
            }
        }

        /// <summary>
        /// Clears steps 2 to 6 so the next AttemptLoad rebuilds everything from these names.
        /// ErrorActionRetry passes the current names back in only to force this full rebuild.
        /// </summary>
        private void SetDsObjectNames(byte[] dsObjectNames) {
            this.step1_DsObjectNames = dsObjectNames; // we got new domain objects
            this.step2_DomainContext = null; // renew domain context
            this.step3_AdminInstance = null; // start from new GalteMex server
            this.step4_ConfigurationSet = null; // get servers from new GalteMex server
            this.step5_PartitionForDomain = null; // find the right partition of servers
            this.step6_RootTokensContainer = null; // get new partition's tokens
        }

        private void AttemptLoad() {
            AttemptLoad(null);
        }

		/// <summary>
		/// currentView is null for loads from OnInitialize and shared-data changes. It is the error
		/// view after a recovery action, so the root node is reselected to show the new result.
		/// </summary>
		private void AttemptLoad(Microsoft.ManagementConsole.View currentView) {
            try {

                // **************
                // USER INTERFACE

                if (step2_DomainContext != null) {
                    log.DebugFormat("Already have step 2: {0}", step2_DomainContext);
                } else {
                    // attempt load again

                    if (step1_DsObjectNames == null) {
                        log.Debug("Didn't get current domain info from main snapin - using default domain");
                        this.step2_DomainContext = new DomainContext();
                    } else {
                        // Only the first entry of the parsed names is used; its server and path
                        // build the domain context.
                        DSOBJECTNAMES dsObjectNames = new DSOBJECTNAMES(step1_DsObjectNames);
                        DSOBJECT domainObj = dsObjectNames[0]; // domain

                        this.step2_DomainContext = new DomainContext(domainObj.DirectoryServer, domainObj.DirectoryPath);
                    }
                    log.DebugFormat("Loaded step 2: {0}", step2_DomainContext);
                }

                // ADMIN INSTANCE

                if (step3_AdminInstance != null) {
                    log.DebugFormat("Already have step 3: {0}", step3_AdminInstance);
                } else {
                    // use default instance obtained from local cache or from AD
                    this.step3_AdminInstance = this.step2_DomainContext.AdminInstance;
                    log.DebugFormat("Loaded step 3: {0}", step3_AdminInstance);
                }

                // CONFIGURATION SET

                if (step4_ConfigurationSet != null) {
                    log.DebugFormat("Already have step 4: {0}", step4_ConfigurationSet);
                } else {
                    this.step4_ConfigurationSet = new GalteMexConfigurationSet(step3_AdminInstance);
                    log.DebugFormat("Loaded step 4: {0}", step4_ConfigurationSet);
                }

                // PARTITION

                if (step5_PartitionForDomain != null) {
                    log.DebugFormat("Already have step 5: {0}", step5_PartitionForDomain);
                } else {
                    // get partition for user's domain, or the default domain's partition
                    this.step5_PartitionForDomain = step4_ConfigurationSet.GetFirstPartitionForDomain(step2_DomainContext);
                    log.DebugFormat("Loaded step 5: {0}", step5_PartitionForDomain);
                }

                // TOKENS CONTAINER

                if (step6_RootTokensContainer != null) {
                    log.DebugFormat("Already have step 6: {0}", step6_RootTokensContainer);
                } else {
                    // get tokens for above partition core
                    this.step6_RootTokensContainer = step5_PartitionForDomain.GetRootTokensContainer();
                    log.DebugFormat("Loaded step 6: {0}", step6_RootTokensContainer);
                }

                // display name
                string rootDisplayName = NamePrefix + " [" + step4_ConfigurationSet.HostAndPort + "]";
                log.DebugFormat("Loaded step 7: rootDisplayName={0}", rootDisplayName);

                // SUCCESS

                RootContainerProvider rcp = new RootContainerProvider(step6_RootTokensContainer, rootDisplayName);
                log.DebugFormat("setting container view with {0}", rcp);
                // Reached only if all six steps are set; the root node switches from any earlier
                // error view to the container listing.
                _rootNode.SetContainersView(rcp);

            } catch (Exception error) {
                // FAILED ANYWHERE ABOVE. OFFER WAYS TO RESOLVE.

                log.Warn("Attempt Load got exception", error);

                ErrorViewParams ep = new ErrorViewParams();
                ep.Exception = error;
                ep.Message = error.Message;
                // Exceptions that implement IExceptionWithShortMessage supply their own short
                // text; others show their type name, such as "InvalidOperationException".
                if (error is IExceptionWithShortMessage) {
                    ep.ShortMessage = ((IExceptionWithShortMessage)error).ShortMessage;
                } else {
                    ep.ShortMessage = error.GetType().Name;
                }

                string errorAction;
                ErrorAction errorFunctor = ErrorActionRetry;
                // The first null step picks the action: no domain context gives Retry, no admin
                // instance or configuration set gives Connect manually, no partition gives Edit
                // domain settings, and anything later gives Retry.
                if (step1_DsObjectNames == null && this.step2_DomainContext == null) {
                    errorAction = "Retry";
                } else if (this.step2_DomainContext == null) {
                    errorAction = "Retry";
                } else if (this.step3_AdminInstance == null) {
                    errorAction = "Connect manually...";
                    errorFunctor = ErrorActionConnectManually;
                } else if (this.step4_ConfigurationSet == null) {
                    errorAction = "Connect manually...";
                    errorFunctor = ErrorActionConnectManually;
                } else if (this.step5_PartitionForDomain == null) {
                    errorAction = "Edit domain settings...";
                    errorFunctor = ErrorActionEditDomainSettings;
                } else if (this.step6_RootTokensContainer == null) {
                    errorAction = "Retry";
                } else {
                    errorAction = "Retry";
                }
                ep.Action = new SyncAction(errorAction, errorAction);
                // The functor travels in the action's Tag; OnErrorViewAction reads it back and
                // invokes it.
                ep.Action.Tag = errorFunctor;
                ep.ActionDelegate = new OnErrorViewAction(OnErrorViewAction);

                log.DebugFormat("setting error view with params {0}", ep);
                _rootNode.SetErrorView(ep);
            }
            
            // Selection runs after either the success or the error branch, so the user sees
            // whichever view was just set.
            if (currentView != null) {
                currentView.SelectScopeNode(_rootNode);
            }
		}

		// what happens when the error view is retried. note that in this case it must either
		// succeed or be replaced by another error view as nothing in the attemptLoad can
		// renew with a different value (hence an infinite loop).
		private void ErrorActionRetry() {
            // This only clears steps 2 to 6; the reload in OnErrorViewAction rebuilds them.
            SetDsObjectNames(step1_DsObjectNames); // retry
        }

        private void ErrorActionEditDomainSettings() {
            // The dialog works on step 4's configuration set and clears nothing. Since this action
            // is offered only when step 5 is null, the following AttemptLoad retries from the
            // partition step onward.
            using (DomainSettings dlg = new DomainSettings(step4_ConfigurationSet)) {
                this.Console.ShowDialog(dlg);
            }
        }

        private void ErrorActionConnectManually() {
            using (ChooseAdminInstance dlg = new ChooseAdminInstance()) {
                if (this.Console.ShowDialog(dlg) == DialogResult.OK) {
                    // The chosen instance replaces step 3, and step 4 is cleared so the
                    // configuration set is rebuilt from it; the domain context is kept.
                    this.step3_AdminInstance = dlg.SelectedInstance;
                    this.step4_ConfigurationSet = null; // get servers from new admin instance
                    
                    try {
                        // Saving it as the domain's default writes through the domain context. A
                        // failure is shown in a message box, but the selected instance stays in
                        // use for the reload.
                        if (dlg.ShouldMakeDefault) {
                            step2_DomainContext.AdminInstance = step3_AdminInstance;
                        }
                    } catch (Exception error) {
                        ExceptionMessageBoxWrapper.Show(error, "Failed to set Primary GalteMex Server for this domain", log, this.Console);
                    }
                }
            }
        }

		/// <summary>
		/// Runs the tagged recovery action and then reloads into the given view. A missing tag, or
		/// an exception from the action, is reported in a message box and skips the reload.
		/// </summary>
		private void OnErrorViewAction(SyncAction action, FormView view) {
			try {
				ErrorAction errorAction = action.Tag as ErrorAction;
				if (errorAction == null) {
					throw new ArgumentException(string.Format("action {0} is missing a functor tag", action.DisplayName), "action");
				}
				errorAction();

				// existing view is passed in the OnErrorViewAction callback - we will try to
				// load new results into it and select rootNode at the end of attemptLoad
				AttemptLoad(view);
			} catch (Exception error) {
				ExceptionMessageBoxWrapper.Show(error, "Error", log, this.Console);
			}
		}


		/// <summary>
		/// Raised with the node as sender and null event args; nothing happens when no handler is
		/// attached.
		/// </summary>
		internal event EventHandler SelectScopeNodeEvent;
		internal void SelectScopeNode(ScopeNode node) {
			if (SelectScopeNodeEvent != null) {
				SelectScopeNodeEvent(node, null);
			}
		}

	}
}
