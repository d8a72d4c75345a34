// Stand-in for System.Web.Security.ActiveDirectoryMembershipProvider (System.Web), whose Initialize and
// ValidateUser throw NotImplementedException under Mono. It holds what 008's
// ActiveDirectoryMembershipProviderWithGalteMex calls: Initialize (connection string check) and
// ValidateUser (password check against the directory, here the directory stand-in through
// PrincipalContext). The other abstract members of MembershipProvider are not supported.
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Provider;
using System.DirectoryServices.AccountManagement;

namespace System.Web.Security
{
    /// <summary>
    /// Checks passwords against the domain named in an LDAP connection string. Unlike the
    /// System.Web provider, which also manages users, this stub throws NotSupportedException from
    /// every member except Initialize, ValidateUser and a few settings with fixed values.
    /// </summary>
    public class ActiveDirectoryMembershipProvider : MembershipProvider
    {
        private string _server;

        public override void Initialize(string name, NameValueCollection config)
        {
            if (config == null)
                throw new ArgumentNullException("config");
            string connectionStringName = config["connectionStringName"];
            if (string.IsNullOrEmpty(connectionStringName))
                throw new ProviderException("The attribute 'connectionStringName' is missing or empty.");
            ConnectionStringSettings connection = ConfigurationManager.ConnectionStrings[connectionStringName];
            if (connection == null || string.IsNullOrEmpty(connection.ConnectionString))
                throw new ProviderException("The connection name '" + connectionStringName + "' was not found in the applications configuration or the connection string is empty.");
            // LDAP://server[:port]/container: the server part names the domain to check passwords against.
            Uri uri = new Uri(connection.ConnectionString);
            if (!uri.Scheme.Equals("LDAP", StringComparison.OrdinalIgnoreCase))
                throw new ProviderException("The specified connection string is not valid for this provider.");
            _server = uri.IsDefaultPort || uri.Port < 0 ? uri.Host : uri.Host + ":" + uri.Port;
            // Every other configuration attribute goes to the base untouched and has no effect
            // here, whereas the System.Web provider reads settings such as enablePasswordReset
            // from them.
            config.Remove("connectionStringName");
            base.Initialize(name, config);
        }

        public override bool ValidateUser(string username, string password)
        {
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                return false;
            using (PrincipalContext context = new PrincipalContext(ContextType.Domain, _server))
                return context.ValidateCredentials(username, password);
        }

        /// <summary>
        /// ApplicationName is fixed at "/" and cannot be set, unlike System.Web, where it can be
        /// set.
        /// </summary>
        public override string ApplicationName { get { return "/"; } set { throw new NotSupportedException(); } }
        public override bool EnablePasswordReset { get { return false; } }
        public override bool EnablePasswordRetrieval { get { return false; } }
        public override int MaxInvalidPasswordAttempts { get { throw new NotSupportedException(); } }
        public override int MinRequiredNonAlphanumericCharacters { get { throw new NotSupportedException(); } }
        public override int MinRequiredPasswordLength { get { throw new NotSupportedException(); } }
        public override int PasswordAttemptWindow { get { throw new NotSupportedException(); } }
        public override MembershipPasswordFormat PasswordFormat { get { return MembershipPasswordFormat.Hashed; } }
        public override string PasswordStrengthRegularExpression { get { throw new NotSupportedException(); } }
        public override bool RequiresQuestionAndAnswer { get { return false; } }
        public override bool RequiresUniqueEmail { get { throw new NotSupportedException(); } }
        public override bool ChangePassword(string username, string oldPassword, string newPassword) { throw new NotSupportedException(); }
        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer) { throw new NotSupportedException(); }
        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status) { throw new NotSupportedException(); }
        public override bool DeleteUser(string username, bool deleteAllRelatedData) { throw new NotSupportedException(); }
        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
        public override int GetNumberOfUsersOnline() { throw new NotSupportedException(); }
        public override string GetPassword(string username, string answer) { throw new NotSupportedException(); }
        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline) { throw new NotSupportedException(); }
        public override MembershipUser GetUser(string username, bool userIsOnline) { throw new NotSupportedException(); }
        public override string GetUserNameByEmail(string email) { throw new NotSupportedException(); }
        public override string ResetPassword(string username, string answer) { throw new NotSupportedException(); }
        public override bool UnlockUser(string userName) { throw new NotSupportedException(); }
        public override void UpdateUser(MembershipUser user) { throw new NotSupportedException(); }
    }
}
