using System;
using System.Windows.Forms;

namespace GalteMex.ActiveDirectory.GUI
{
    /// <summary>
    /// The group picker that ApiGroupSettings opens; the same steps as the snap-in's own helper,
    /// which this assembly cannot reach.
    /// </summary>
    internal static class Utils
    {
        /// <summary>
        /// Returns the picked group's objectGUID and sets name to its account name; returns null
        /// (name untouched) on cancel or when nothing was picked.
        /// </summary>
        public static Guid? ShowPickGroupDialog(IWin32Window owner, ref String name)
        {
            using (CObjectPickerDlg picker = new CObjectPickerDlg(true, false))
            {
                if (picker.ShowDialog(owner) != DialogResult.OK)
                    return null;
                if (picker.GetObjectPath().Length == 0)
                    return null;
                name = picker.GetObjectAccountName();
                return picker.GetObjectGuid();
            }
        }
    }
}
