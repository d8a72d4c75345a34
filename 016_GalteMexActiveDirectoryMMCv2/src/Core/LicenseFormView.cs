/*
 * Form view control for the licensing node: Initialize takes the root tokens container from the
 * view description tag, and on failure logs and shows the error in its labels.
 */
using System.Windows.Forms;
using GalteMex.ActiveDirectory.Library;
using Microsoft.ManagementConsole;
using log4net;
using GalteMex.ActiveDirectory.Library.Licensing;

namespace GalteMex.ActiveDirectory.MMCv2.Core
{
	class LicenseFormView : GalteMex.ActiveDirectory.GUI.LicenseInfoControl, IFormViewControl
	{
		static ILog log = LogManager.GetLogger(typeof (LicensingNode));
		
		void IFormViewControl.Initialize(FormView view)
		{
			try
			{
				// A tag of any other type throws InvalidCastException.
				LicensingNodeViewDescription desc = (LicensingNodeViewDescription) view.ViewDescriptionTag;
				RootTokensContainer = desc.RootTokensContainer;
			}
			catch (System.Exception ex)
			{
				log.Error("IFormViewControl.Initialize", ex);
				lblShortMessage.Text = "Licensing status: Error";
				lblMesssage.Text = ex.ToString();
			}
		}
	}
}
