/*
 * Loads the GUI's bitmap and icon by name from the assembly's embedded GUIResources resource set,
 * through one ResourceManager created on first use.
 */
using System.Drawing;
using System.Globalization;
using System.Resources;

namespace GalteMex.ActiveDirectory.GUI
{
    /// <summary>
    /// Strongly typed access to GUIResources.resx.
    /// </summary>
    internal class GUIResources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("GalteMex.ActiveDirectory.GUI.GUIResources", typeof(GUIResources).Assembly);
                return resourceMan;
            }
        }

        internal static Bitmap Banner_left_164
        {
            // GetObject looks the name up for the current UI culture, falls back to the neutral
            // resources, and returns null when the name is absent.
            get { return (Bitmap)ResourceManager.GetObject("Banner_left_164", CultureInfo.CurrentUICulture); }
        }

        internal static Icon galtemex_logo
        {
            get { return (Icon)ResourceManager.GetObject("galtemex_logo", CultureInfo.CurrentUICulture); }
        }
    }
}
