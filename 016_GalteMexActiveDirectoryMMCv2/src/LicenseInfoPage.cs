/*
 * General property page that shows licence information for the root tokens container, labelled
 * with the assembly's informational version. Nothing on it is saved, so applying always succeeds.
 */
using Microsoft.ManagementConsole;
using GalteMex.ActiveDirectory.Library;
using System;
using Microsoft.ManagementConsole.Advanced;
using GalteMex.ActiveDirectory.GUI;
using System.Reflection;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace GalteMex.ActiveDirectory.MMCv2
{
    public partial class LicenseInfoPage : System.Windows.Forms.UserControl, IPropertyPageControl
    {
        private GalteMex.ActiveDirectory.Library.TokensContainer _rootTokensContainer;

        public LicenseInfoPage(GalteMex.ActiveDirectory.Library.TokensContainer rootTokensContainer)
        {
            InitializeComponent();
            _rootTokensContainer = rootTokensContainer;

            // First() throws if the assembly has no AssemblyInformationalVersionAttribute, so the
            // constructor relies on that attribute being present.
            var attributes = GetType().Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false).Cast<AssemblyInformationalVersionAttribute>();

            var productVersion = attributes.First().InformationalVersion;

            // Replaces the version text set in the designer with the one from the assembly.
            label1.Text = productVersion;

        }
        /// <summary>
        /// The container is handed to the licence control only here, not in the constructor. page
        /// must be assigned before MMC calls this.
        /// </summary>
        void IPropertyPageControl.OnMMCInitialise()
        {
            licenseInfoControl1.RootTokensContainer = _rootTokensContainer;

            // Clears any dirty state on the page, since nothing on it can be applied.
            page.Dirty = false;

        }

        bool IPropertyPageControl.OnMMCApply()
        {
            return true;
        }

        string IPropertyPageControl.MMCGetTitle()
        {
            return "General";
        }

        #region IPropertyPageControl Members


        public TokenPropertyPage page
        {
            get;set;
        }

        #endregion

        private void label1_Click(object sender, EventArgs e)
        {

        }
    }
}
