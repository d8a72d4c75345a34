using System;
using GalteMex.ActiveDirectory.Library;

namespace GalteMex.ActiveDirectory.GUI.Import
{
	/// <summary>
	/// A page control of the import wizard. The wizard calls OnOpened when the page is shown,
	/// OnNext when the user leaves it forward and OnBack when the user leaves it backward.
	/// </summary>
	internal interface IImportWizardPage
	{
		void OnOpened(Importer importer, GalteMexPartition partition);

		/// <summary>
		/// Returns the control type of the next page (null = the final page). May replace the
		/// importer. Throws PageValidationError when the page's input is not acceptable.
		/// </summary>
		Type OnNext(ref Importer importer);

		void OnBack();
	}
}
