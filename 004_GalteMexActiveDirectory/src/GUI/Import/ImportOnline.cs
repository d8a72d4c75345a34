/*
 * Importer variant that supplies only its own DoImport step.
 */
using System;

namespace GalteMex.ActiveDirectory.GUI.Import
{
	internal class ImportOnline : Importer
	{
		protected override void DoImport(ProgressCallback progressCallback)
		{
			throw new NotImplementedException();
		}
	}
}
