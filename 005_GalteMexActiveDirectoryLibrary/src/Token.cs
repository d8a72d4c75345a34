using log4net;
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;

namespace GalteMex.ActiveDirectory.Library
{
	/// <summary>
	/// Define common properties for all GalteMex Active Directory token objects.
	/// </summary>
	public abstract class Token : IToken
	{
		#region Generic Stuff

		private static readonly ILog log = LogManager.GetLogger(typeof(Token));
		protected bool autoAssignment;
		private AssignedUser _assignedUser; // Combined field
		private AssignedUser _additionalAssignedUser; // Combined field

		/// <summary>
		/// The LDAP connection handle
		/// </summary>
		protected LdapConnection conn;

		public abstract string FriendlyTokenType
		{
			get;
		}

		// These are used for token renaming, and token lookup
		public string DistinguishedName
		{
			get;
			private set;
		}

		// Pointless at the moment, since we block renaming tokens...
		public string RDN
		{
			get;
			private set;
		}
		/// <summary>
		/// Token specific values
		/// </summary>
		public object Tag { get; set; }

		public virtual string DisplayName
		{
			get;
			private set;
		}
		public virtual string Serial
		{
			get;
			private set;
		}

		public virtual bool IsSample
		{
			get;
			private set;
		}
		public virtual string TokenId
		{
			get;
			private set;
		}
		public virtual string Description
		{
			get;
			private set;
		}
		public virtual bool IsAssignable
		{
			get
			{
				return true;
			}
		}
		public virtual bool IsAssigned
		{
			get
			{
				return AssignedUser.IsAssigned;
			}
		}

		// Additional user assignment - used in conjunction to the regualar IsAssigned boolean
		public virtual bool IsAdditionalAssigned
		{
			get
			{
				return AdditionalAssignedUser.IsAssigned;
			}
		}
		
		
		public virtual bool IsDisabled
		{
			get;
			private set;
		}
		public virtual string ReasonDisabled
		{
			get;
			private set;
		}


		public virtual uint Epoch
		{
			get;
			private set;
		}
		public virtual int TimeStep
		{
			get;
			private set;
		}
		public virtual bool IsDesktopToken
		{
			get;
			private set;
		}
		public virtual DateTime? Created
		{
			get;
			private set;
		}
		public virtual DateTime? Assigned
		{
			get;
			private set;
		}
		public virtual DateTime? Changed
		{
			get;
			private set;
		}

		public override string ToString()
		{
			return GetType().Name + " (" + DistinguishedName + ")";
		}
		#endregion

		#region Auto Assignment
		public bool AutoAssignmentEnabled { get { return this.autoAssignment; } }

		public void EnableAutoAssignment()
		{
			ModifyRequest request = new ModifyRequest(DistinguishedName, DirectoryAttributeOperation.Replace, "galtemexEnableSelfAssignment", new object[] { "1" });
			var response = (ModifyResponse)conn.SendRequest(request);
			autoAssignment = true;
		}

		public void DisableAutoAssignment()
		{
			ModifyRequest request = new ModifyRequest(DistinguishedName, DirectoryAttributeOperation.Replace, "galtemexEnableSelfAssignment", new object[] { "0" });
			var response = (ModifyResponse)conn.SendRequest(request);
			autoAssignment = false;
		}
		#endregion

		#region Static LDAP stuff
		public static Type GetTokenClass(string[] objectClasses)
		{
			int matchIndex;
			// The checks run in a fixed order, so an entry carrying several of these object
			// classes maps to the first match: mobile soft token, then HOTP, then TOTP, then
			// YubiKey. Anything else gives null.
			if ((matchIndex = Array.IndexOf(objectClasses, "galtemexMobileSoftToken")) >= 0)
				return typeof(MobileSoftToken);
			else if ((matchIndex = Array.IndexOf(objectClasses, "galtemexHOTPToken")) >= 0)
				return typeof(HOTPToken);
			else if ((matchIndex = Array.IndexOf(objectClasses, "galtemexTOTPToken")) >= 0)
				return typeof(TOTPToken);
			else if ((matchIndex = Array.IndexOf(objectClasses, "galtemexYubiKeyToken")) >= 0)
				return typeof(YubiKeyToken);
			else
				return null;
		}

		public static string GetFriendlyType(string[] objectClasses)
		{
			int matchIndex;
			// Uses the same match order as GetTokenClass, so the friendly name agrees with the
			// class chosen there. An unmatched entry gets a text listing all its object classes
			// instead of null.
			if ((matchIndex = Array.IndexOf(objectClasses, "galtemexMobileSoftToken")) >= 0)
				return "Desktop soft-token";
			else if ((matchIndex = Array.IndexOf(objectClasses, "galtemexHOTPToken")) >= 0)
				return HOTPToken.FriendlyTokenTypeStatic;
			else if ((matchIndex = Array.IndexOf(objectClasses, "galtemexTOTPToken")) >= 0)
				return TOTPToken.FriendlyTokenTypeStatic;
			else if ((matchIndex = Array.IndexOf(objectClasses, "galtemexYubiKeyToken")) >= 0)
				return "YubiKey";
			else
				return "unrecognized token type: " + String.Join(",", objectClasses);
		}

		/// <summary>
		/// Fills the assignee fields without querying the directory. The stored id is used as both
		/// the account name and the display name. A null or empty id gives the default
		/// AssignedUser.
		/// </summary>
		public static void DummyLookupUserNames(ICollection<IToken> tokens)
		{
			foreach (var token in tokens)
			{
				if (token.AssignedUserId != null && token.AssignedUserId != "")
					((Token)token).AssignedUser = new AssignedUser(token.AssignedUserId, token.AssignedUserId, false);
				else
					((Token)token).AssignedUser = default(AssignedUser);

				if (token.AdditionalAssignedUserId != null && token.AdditionalAssignedUserId != "")
					((Token)token).AdditionalAssignedUser = new AssignedUser(token.AdditionalAssignedUserId, token.AdditionalAssignedUserId, false);
				else
					((Token)token).AdditionalAssignedUser = default(AssignedUser);
			}
		}

		public static void LookupUserNames(ICollection<IToken> tokens)
		{
			var resolver = new ForestObjectResolver<IToken>();
			// Deleted user objects are only returned when this control is sent. Without it, a
			// deleted assignee would be reported as not found instead of being recognised as
			// deleted.
			resolver.ExtendedControls.Add(new ShowDeletedControl());

			resolver.OnObjectFound += (IToken token, SearchResultEntry entry) =>
			{
				string cn;
				// A failure reading cn or samAccountName is logged and stored as an error text on
				// the token, and that entry's processing stops. The rest of the batch is not
				// aborted.
				try
				{
					cn = entry.GetSingleStringAttribute("cn");
				}
				catch (Exception ex)
				{
					log.Error("bad cn on " + entry.DistinguishedName, ex);
					token.AssignedUser = new AssignedUser("ERROR: bad 'cn' on " + entry.DistinguishedName);
					return;
				}
				string samAccountName;
				try
				{
					samAccountName = entry.GetSingleStringAttribute("samAccountName");
				}
				catch (Exception ex)
				{
					log.Error("bad samAccountName on " + entry.DistinguishedName, ex);
					token.AssignedUser = new AssignedUser("ERROR: bad 'samAccountName' on " + entry.DistinguishedName);
					return;
				}

				/* isDeleted is set on deleted objects.
				 * 
				 * See http://msdn.microsoft.com/en-us/library/cc223560.aspx for more info */

				string isDeleted = entry.GetSingleOptionalStringAttribute("isDeleted");

				// An absent isDeleted means the object is live. Only the value TRUE, in any letter
				// case, marks it as deleted.
				bool isDeletedBool = isDeleted != null && isDeleted.Equals("TRUE", StringComparison.OrdinalIgnoreCase);

				if (isDeletedBool)
				{
					samAccountName = "(DELETED) " + samAccountName;
					cn = "(DELETED) " + cn;

					// The "(DELETED) " prefix has already been added, so a "DEL:" marker can never
					// sit at index 0. The test therefore only fails when there is no marker at
					// all.
					int deletedIndex = cn.LastIndexOf("DEL:");

					if (deletedIndex > 0)
						cn = cn.Substring(0, deletedIndex).TrimEnd('\n');
					// The deleted account will still have the same username, but it will be named
					// something like "John Smith\nDEL:somelongnumber"
				}

				token.AssignedUser = new AssignedUser(samAccountName, cn, isDeletedBool);
			};

			resolver.OnObjectNotFound += (IToken obj) =>
			{
				Token token = (Token)obj;	// Ugly hack becasue we don't know the token is a type
				token.AssignedUser = new AssignedUser("user not found (" + token.AssignedUserId + ")");
			};
			resolver.Resolve(
				"objectGUID",
				new[] { "cn", "samAccountName", "isDeleted", "userAccountControl" },
				tokens,
				(IToken token) =>
				{
					// A token with no assignee id contributes no search key. An id that is not a
					// valid GUID is recorded as an error text on the token instead of throwing, so
					// one bad id does not stop the other lookups.
					try
					{
						if (token.AssignedUserId == null)
							return null;
						else
							return new Guid(token.AssignedUserId).ToByteArray();
					}
					catch (Exception ex) 
					{
						token.AssignedUser = new AssignedUser("ERROR: invalid GUID: " + token.AssignedUserId);
						return null;
					}
				});
		}


		public static void LookupAdditionalUserNames(ICollection<IToken> tokens)
		{
			var resolver = new ForestObjectResolver<IToken>();
			resolver.ExtendedControls.Add(new ShowDeletedControl());

			// Mirrors LookupUserNames but reads and writes the additional-assignee fields, so both
			// methods must be changed together.
			resolver.OnObjectFound += (IToken token, SearchResultEntry entry) =>
			{
				string cn;
				try
				{
					cn = entry.GetSingleStringAttribute("cn");
				}
				catch (Exception ex)
				{
					log.Error("bad cn on " + entry.DistinguishedName, ex);
					token.AdditionalAssignedUser = new AssignedUser("ERROR: bad 'cn' on " + entry.DistinguishedName);
					return;
				}
				string samAccountName;
				try
				{
					samAccountName = entry.GetSingleStringAttribute("samAccountName");
				}
				catch (Exception ex)
				{
					log.Error("bad samAccountName on " + entry.DistinguishedName, ex);
					token.AdditionalAssignedUser = new AssignedUser("ERROR: bad 'samAccountName' on " + entry.DistinguishedName);
					return;
				}

				/* isDeleted is set on deleted objects.
				 * 
				 * See http://msdn.microsoft.com/en-us/library/cc223560.aspx for more info */

				string isDeleted = entry.GetSingleOptionalStringAttribute("isDeleted");

				bool isDeletedBool = isDeleted != null && isDeleted.Equals("TRUE", StringComparison.OrdinalIgnoreCase);

				if (isDeletedBool)
				{
					samAccountName = "(DELETED) " + samAccountName;
					cn = "(DELETED) " + cn;

					int deletedIndex = cn.LastIndexOf("DEL:");

					if (deletedIndex > 0)
						cn = cn.Substring(0, deletedIndex).TrimEnd('\n');
					// The deleted account will still have the same username, but it will be named
					// something like "John Smith\nDEL:somelongnumber"
				}

				token.AdditionalAssignedUser = new AssignedUser(samAccountName, cn, isDeletedBool);
			};

			resolver.OnObjectNotFound += (IToken obj) =>
			{
				Token token = (Token)obj;	// Ugly hack becasue we don't know the token is a type
				token.AdditionalAssignedUser = new AssignedUser("user not found (" + token.AdditionalAssignedUserId + ")");
			};
			resolver.Resolve(
				"objectGUID",
				new[] { "cn", "samAccountName", "isDeleted", "userAccountControl" },
				tokens,
				(IToken token) =>
				{
					try
					{
						if (token.AdditionalAssignedUserId == null)
							return null;
						else
							return new Guid(token.AdditionalAssignedUserId).ToByteArray();
					}
					catch (Exception ex)
					{
						token.AdditionalAssignedUser = new AssignedUser("ERROR: invalid GUID: " + token.AdditionalAssignedUserId);
						return null;
					}
				});
		}

		public static string[] SearchAttributes
		{
			get
			{
				// Token subclasses read their attributes from entries fetched with this list. Any
				// attribute a constructor reads must be listed here.
				return new[] {
					 "name",
					 "objectClass",
					 "objectGuid",
					 "galtemexDescription",
					 "galtemexDriftSteps",
					 "galtemexTimeStep",
					 "galtemexSerialNumber",
					 "galtemexIsSample",
					 "galtemexReasonDisabled",
					 "galtemexLastUsedCounter",
					 "galtemexUserID",
					 "galtemexMultiUserID",
					 "galtemexEnableSelfAssignment",
					 "galtemexPIN",
					 "galtemexEpoch",
					 "galtemexAssignmentTime",					 
					 "whenCreated",						// Needed for latest
					 "whenChanged"						// Needed for latest searches
				 };
			}
		}
		#endregion

		internal Token(LdapConnection conn, SearchResultEntry entry)
		{
			this.conn = conn;
			DistinguishedName = entry.DistinguishedName;
			// RDN and DisplayName both come from the name attribute, so they start out equal.
			RDN = DisplayName = entry.GetSingleStringAttribute("name");
			Serial = entry.GetSingleStringAttribute("galtemexSerialNumber");

			int? isSample = entry.GetSingleOptionalIntAttribute("galtemexIsSample");

			// Any positive value of galtemexIsSample counts as a sample, and a missing attribute
			// counts as not a sample.
			IsSample = isSample != null && (int)isSample > 0;

			int? timeStep = entry.GetSingleOptionalIntAttribute("galtemexTimeStep");

			if (timeStep != null)
				TimeStep = (int)timeStep;
			else
				TimeStep = 0;

			uint? epoch = entry.GetSingleOptionalUIntAttribute("galtemexEpoch");

			if (epoch != null)
				Epoch = (uint)epoch;
			else
				Epoch = uint.MaxValue;	// BLE Epoch

			// objectGuid is required; TokenId uses the same "D" format that AssignTo writes for
			// user ids.
			Guid objectGuid = new Guid(entry.GetSingleBinaryAttribute("objectGuid"));
			TokenId = objectGuid.ToString("D");

			Description = entry.GetSingleOptionalStringAttribute("galtemexDescription") ?? "";

			ReasonDisabled = entry.GetSingleOptionalStringAttribute("galtemexReasonDisabled");
			// An empty reason is normalised to null, so IsDisabled is true only when a non-empty
			// reason is stored.
			if (string.IsNullOrEmpty(ReasonDisabled))
				ReasonDisabled = null;

			IsDisabled = ReasonDisabled != null;
			IsPinSet = entry.GetSingleOptionalBinaryAttribute("galtemexPIN") != null;

			string[] objectClasses = entry.Attributes["objectClass"].AsStrings();
			IsDesktopToken = false;
			foreach (string s in objectClasses)
			{
				if (s == "galtemexDesktopSoftToken")
				{
					IsDesktopToken = true;
					break;
				}
			}

			// Timestamps
			Created = entry.GetSingleOptionalDateTimeAttribute("whenCreated");
			Assigned = entry.GetSingleOptionalDateTimeAttribute("galtemexAssignmentTime");
			Changed = entry.GetSingleOptionalDateTimeAttribute("whenChanged");

			// The token will appear as if it was changed for the
			// very first time, if the user has just been assigned
			// one (or more) tokens so don't set it if they are the same time
			if (Changed == Created || Changed == Assigned)
			{
				Changed = null;
			}

			// Assignee
			AssignedUserId = entry.GetSingleOptionalStringAttribute("galtemexUserID");

			// Alternative Assignee
			AdditionalAssignedUserId = entry.GetSingleOptionalStringAttribute("galtemexMultiUserID");

		}

		/// <summary>
		/// For an entry that failed to load: only the DN is taken from it, the serial is "ERROR"
		/// (GetTokenListing leaves such entries out) and the description carries the error text.
		/// </summary>
		protected Token(LdapConnection conn, string distinguishedName, string error)
		{
			this.conn = conn;
			DistinguishedName = distinguishedName;
			RDN = DisplayName = distinguishedName;
			Serial = "ERROR";
			Description = error;
			Epoch = uint.MaxValue;
		}


		/// <summary>
		/// Returns the value of the galtemexNote attribute.
		/// This can be used to get the resync codes (or other notes).
		/// </summary>
		/// <returns>The note, or an empty string if none is set</returns>
		public string GetNote()
		{
			// The note is not among SearchAttributes, so this costs a separate directory read on
			// every call.
			var attributes = DirectoryUtils.GetAttributes(DistinguishedName, conn, new[] { "galtemexNote" });
			return attributes.GetSingleOptionalStringAttribute("galtemexNote") ?? "";
		}


		public string AssignedUserId { get; private set; }
		public string AdditionalAssignedUserId { get; private set; }


		public AssignedUser AssignedUser
		{
			get { return _assignedUser; }
			set { _assignedUser = value; }
		}

		// For the very rare situation where a user may have more than 1 token at once
		public AssignedUser AdditionalAssignedUser
		{
			get { return _additionalAssignedUser; }
			set { _additionalAssignedUser = value; }
		}


		/// <summary>
		/// Deletes the token.
		/// <b>WARNING: irreversible.</b>
		/// </summary>
		public void Delete()
		{
			log.Debug("Delete");

			var request = new DeleteRequest(DistinguishedName);
			var response = (DeleteResponse)conn.SendRequest(request);
		}

		public void SetComments(string description, string note)
		{
			log.Debug("SetComments");

			ModifyRequest request = new ModifyRequest(DistinguishedName, new[] { 
					CreateModification("galtemexDescription", description), 
					CreateModification("galtemexNote", note) });
			var response = (ModifyResponse)conn.SendRequest(request);

			Description = description;
		}

		private DirectoryAttributeModification CreateModification(string name, string replacementValue)
		{
			var mod = new DirectoryAttributeModification();
			mod.Name = name;
			mod.Operation = DirectoryAttributeOperation.Replace;
			// A null or empty value becomes a Replace with no values, which removes the attribute
			// instead of storing an empty string.
			if (!String.IsNullOrEmpty(replacementValue))
				mod.Add(replacementValue);
			return mod;
		}


		/// <summary>
		/// Enables token.
		/// </summary>
		public void Enable()
		{

			ModifyRequest request = new ModifyRequest(DistinguishedName, DirectoryAttributeOperation.Delete, "galtemexReasonDisabled");
			var response = (ModifyResponse)conn.SendRequest(request);

			IsDisabled = false;
			ReasonDisabled = null;
		}


		/// <summary>
		/// Disables token.
		/// </summary>
		/// <param name="requiredReason">Reason for disabling token</param>
		public void Disable(string requiredReason)
		{
			if (String.IsNullOrEmpty(requiredReason))
				throw new ArgumentException("requiredReason must be specified");

			ModifyRequest request = new ModifyRequest(DistinguishedName, DirectoryAttributeOperation.Replace, "galtemexReasonDisabled", new object[] { requiredReason });
			var response = (ModifyResponse)conn.SendRequest(request);

			IsDisabled = true;
			ReasonDisabled = requiredReason;
		}


		private DirectoryAttributeModification MakeAssignmentTimeModification()
		{
			DirectoryAttributeModification mod = new DirectoryAttributeModification { Name = "galtemexAssignmentTime", Operation = DirectoryAttributeOperation.Replace };
			// Written as UTC generalized time: fourteen digits for year through second, followed
			// by ".0Z".
			mod.Add(DateTime.UtcNow.ToString("yyyyMMddHHmmss.0Z"));
			return mod;
		}

		/// <summary>
		/// Assign the token to a user.
		/// </summary>
		/// <param name="userGUID">User's Active Directory objectGUID.</param>
		public void AssignTo(Guid userGUID)
		{
			// Only this overload refreshes AssignedUser. The string overload updates the id alone
			// and leaves the resolved names unchanged.
			AssignTo(userGUID.ToString("D"));
			LookupUserNames(new Token[] { this });
		}

		// NOTE: the user name cannot be provided, since cn and sAMAccount aren't irrefutably bound together.
		// For example, CN="Smith, Fred" and sAMAccount="FSmith"
		public void AssignTo(string userId)
		{
			log.Debug("AssignTo");

			ModifyRequest request = new ModifyRequest(DistinguishedName, DirectoryAttributeOperation.Replace, "galtemexUserID", new object[] { userId });
			// The user id and the assignment time go in one modify request, so both are applied
			// together.
			request.Modifications.Add(MakeAssignmentTimeModification());
			conn.SendRequest(request);

			AssignedUserId = userId;
		}

		// Alt assignment - this is for extreme edge cases where there is an additional mobile csv injected into ADLDS (e.g MobilePush staff csv) and the user happens to exist there
		// This extra assignment is for cases where we want to show 2 usernames
		public void AdditionalAssignTo(Guid userGUID)
		{
			AdditionalAssignTo(userGUID.ToString("D"));
			LookupAdditionalUserNames(new Token[] { this });
		}

		// NOTE: the user name cannot be provided, since cn and sAMAccount aren't irrefutably bound together.
		// For example, CN="Smith, Fred" and sAMAccount="FSmith"
		public void AdditionalAssignTo(string userId)
		{
			log.Debug("AssignTo");

			ModifyRequest request = new ModifyRequest(DistinguishedName, DirectoryAttributeOperation.Replace, "galtemexMultiUserID", new object[] { userId });
			request.Modifications.Add(MakeAssignmentTimeModification());
			conn.SendRequest(request);

			AdditionalAssignedUserId = userId;
		}



		/// <summary>
		/// Unassign token from user.
		/// </summary>
		public void Unassign()
		{
			log.Debug("Unassign");

			// A Replace with no values removes galtemexUserID, while the assignment time is still
			// updated to now.
			ModifyRequest modifyRequest = new ModifyRequest(DistinguishedName, DirectoryAttributeOperation.Replace, "galtemexUserID");
			modifyRequest.Modifications.Add(MakeAssignmentTimeModification());
			conn.SendRequest(modifyRequest);

			AssignedUserId = null;
			AssignedUser = AssignedUser.None;
		}

		// For removing the additional assignee
		public void AdditionalUnassign()
		{
			log.Debug("AdditionalUnassign");

			ModifyRequest modifyRequest = new ModifyRequest(DistinguishedName, DirectoryAttributeOperation.Replace, "galtemexMultiUserID");
			modifyRequest.Modifications.Add(MakeAssignmentTimeModification());
			conn.SendRequest(modifyRequest);

			AdditionalAssignedUserId = null;
			AdditionalAssignedUser = AssignedUser.None;
		}
		/// <summary>
		/// Sets token's PIN.
		/// PIN is optional - for multi-token, multi-user systems
		/// </summary>
		/// <param name="pin">PIN to be used by token and not empty string or null</param>
		public void SetPin(string newPin, bool reversableEncryption)
		{
			log.Debug("SetPin");

			// A blank PIN is rejected here; clearing goes through ClearPin, which removes the
			// attribute.
			if (String.IsNullOrEmpty(newPin))
				throw new ArgumentException("cannot set a blank PIN - use ClearPin instead");
			
			// The PIN block is bound to the token's objectGUID, which is read fresh from the
			// directory rather than taken from TokenId.
			var attributes = DirectoryUtils.GetAttributes(DistinguishedName, conn, new[] { "objectGUID" });
			var objectGUID = attributes.GetSingleOptionalBinaryAttribute("objectGUID");

			byte[] encodedPinBlock = new GalteMexPinBlock(newPin, new Guid(objectGUID), 10000, reversableEncryption).EncodedPinBlock;
			
			ModifyRequest request = new ModifyRequest(DistinguishedName, DirectoryAttributeOperation.Replace, "galtemexPIN", new object[] { encodedPinBlock });
			conn.SendRequest(request);

			IsPinSet = true;
		}


		public void ClearPin()
		{
			log.Debug("ClearPin");

			// Replacing with no values removes the stored PIN block, so a later load sees IsPinSet
			// as false.
			ModifyRequest request = new ModifyRequest(DistinguishedName, DirectoryAttributeOperation.Replace, "galtemexPIN");
			conn.SendRequest(request);

			IsPinSet = false;
		}

		public bool IsPinSet
		{
			get;
			private set;
		}


		/// <summary>
		/// Only a positive stored value enables self-assignment; a missing value, 0 or a negative
		/// value gives false. EnableAutoAssignment writes "1" and DisableAutoAssignment writes "0"
		/// to match.
		/// </summary>
		protected bool GetTokenEnableSelfAssignmentFromADLDS(SearchResultEntry tokenEntry)
		{
			int? tokenEnableSelfAssignment = tokenEntry.GetSingleOptionalIntAttribute("galtemexEnableSelfAssignment");
			if ((tokenEnableSelfAssignment != null) && ((int)tokenEnableSelfAssignment > 0))
			{
				return true;
			}
			return false;
		}
	}
}
