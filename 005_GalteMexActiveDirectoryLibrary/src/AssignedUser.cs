using System;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;

namespace GalteMex.ActiveDirectory.Library
{
    /// <summary>
    /// Wrapper of struct for AD user assigned to a token.
    /// </summary>
	public struct AssignedUser
	{
        /// <summary>
        /// Prefix of <see cref="AccountName"/> for deleted users.
        /// </summary>
		public const string DELETED_PREFIX = "(DELETED) ";

        /// <summary>
        /// The account name of the user is used for authentication.
        /// </summary>
		private readonly string accountName;

        /// <summary>
        /// The display name of the user.
        /// </summary>
		private readonly string displayName;

        /// <summary>
        /// Whether the user is deleted.
        /// </summary>
		private readonly bool isDeleted;

        /// <summary>
        /// Whether this instance is wrapping an error.
        /// </summary>
		private readonly bool hasError;

        /// <summary>
        /// Empty constant AssignedUser.
        /// </summary>
		public static readonly AssignedUser None = new AssignedUser();


        /// <summary>
        /// The account name of the user is used for authentication.
        /// If this instance was initialized as asigned user this
        /// property may not be null. If this instance was
        /// initialized as empty this will be null; if it was
        /// initialized from error this holds the error text.
        /// </summary>
		public string AccountName
		{
			get
			{
				return accountName;
			}
		}

        /// <summary>
        /// The display name of the user.
        /// If this instance was initialized as asigned user this
        /// property may not be null. If this instance was
        /// initialized as empty this will be null; if it was
        /// initialized from error this holds the error text.
        /// </summary>
		public string DisplayName
		{
			get
			{
				return displayName;
			}
		}

        /// <summary>
        /// Whether this instance was initialized with an error.
        /// </summary>
		public bool HasError
		{
			get
			{
				return hasError;
			}
		}

        /// <summary>
        /// Whether a user is assigned to token, specifically this property
        /// will be true if <see cref="AccountName"/> is not null.
        /// </summary>
		public bool IsAssigned
		{
			get
			{
				return accountName != null;
			}
		}

        /// <summary>
        /// Whether the user is deleted.
        /// </summary>
		public bool IsDeleted
		{
			get
			{
				return isDeleted;
			}
		}


        /// <summary>
        /// Full user text if the user is assigned. For deleted users the text
        /// will be without deletion prefix.
        /// </summary>
		public string FullText
		{
			get
			{
				// For an error instance both names hold the error text, so the bare text is
				// returned rather than "text (text)".
				if (HasError)
					return accountName;

				if (accountName == null || displayName == null)
					return null;

				string actualAccountName = accountName;
				// A deleted account name is expected to start with DELETED_PREFIX. Substring cuts
				// that many characters without checking the prefix, and throws if the name is
				// shorter than the prefix. For example, "(DELETED) jdoe" with display name "J"
				// gives "J (jdoe)".
				if (isDeleted)
					actualAccountName = actualAccountName.Substring(DELETED_PREFIX.Length);

				return displayName + " (" + actualAccountName + ")";
			}
		}


        /// <summary>
        /// Regular user constructor
        /// </summary>
        /// <param name="accountName">account name of the user</param>
        /// <param name="displayName">display name</param>
        /// <param name="isDeleted">whether the user is deleted</param>
		public AssignedUser (string accountName, string displayName, bool isDeleted)
		{
			// Null is rejected here because IsAssigned and FullText treat a null account name as
			// no user. Default and None have both names null.
			if (accountName == null)
				throw new ArgumentNullException("accountName");
			if (displayName == null)
				throw new ArgumentNullException("displayName");

			this.accountName = accountName;
			this.displayName = displayName;
			this.isDeleted = isDeleted;
			this.hasError = false;
		}

        /// <summary>
        /// Error constructor
        /// </summary>
        /// <param name="error">error string</param>
		public AssignedUser (string error)
		{
			// The error text fills both names, so IsAssigned is true for an error instance unless
			// the error text is null.
			this.accountName = this.displayName = error;
			this.hasError = true;
			this.isDeleted = false;
		}
	}
}
