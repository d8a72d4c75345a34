/*
 * Adapts a WinForms control implementing IPropertyPageControl into an MMC PropertyPage. The
 * constructor links the control back to the page, which the control's initialise method relies on
 * for its Dirty flag. Initialise, apply and OK are forwarded to the control, and any exception is
 * shown through ExceptionMessageBoxWrapper on the parent sheet.
 */
using System;
using Microsoft.ManagementConsole;
using System.Windows.Forms;
using log4net;

namespace GalteMex.ActiveDirectory.MMCv2
{
    public class TokenPropertyPage: PropertyPage
    {
        public TokenPropertyPage(IPropertyPageControl control)
        {
            control.page = this;
            m_control = control;
            Control = (Control)control;
            try
            {
                // A failing title is shown to the user and replaced with Error: followed by the
                // message, so the page is still created.
                Title = control.MMCGetTitle();
            }
            catch (Exception ex)
            {
                ShowException(ex, "Error creating page");
                Title = "Error: " + ex.Message;
            }
        }

        private IPropertyPageControl m_control;

        protected override void OnInitialize()
        {
            try
            {
                m_control.OnMMCInitialise();
            }
            catch (Exception ex)
            {
                ShowException(ex, "Error initialising page");
            }
        }

        protected override bool OnApply()
        {
            try
            {
                // A clean page skips the control's apply; an exception reports false so the sheet
                // knows applying failed.
                if (Dirty)
                    return m_control.OnMMCApply();
                else
                    return true;
            }
            catch (Exception ex)
            {
                ShowException(ex, "Error applying changes");
                return false;
            }
        }

        protected override bool OnOK()
        {
            return OnApply();
        }

        private void ShowException(Exception e, string outerErrorMessage)
        {
            ApplicationException aex = new ApplicationException(outerErrorMessage, e);

            ExceptionMessageBoxWrapper w = new ExceptionMessageBoxWrapper(aex);
            ParentSheet.ShowDialog(w);
        }
    }

}
