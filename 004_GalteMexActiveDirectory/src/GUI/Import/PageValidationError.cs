using System;

namespace GalteMex.ActiveDirectory.GUI.Import
{
	/// <summary>
	/// Thrown by a wizard page's OnNext when its input is not acceptable; the wizard shows the
	/// message and stays on the page.
	/// </summary>
	[Serializable]
	public class PageValidationError : Exception
	{
		public PageValidationError(string message) : base(message)
		{
		}
	}
}
