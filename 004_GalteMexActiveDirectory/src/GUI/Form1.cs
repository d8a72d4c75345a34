/*
 * Defines an empty window whose constructor only applies the designer layout, titled "Select
 * Property...".
 */
using System.Windows.Forms;

using GalteMex.ActiveDirectory.Library;

namespace GalteMex.ActiveDirectory.GUI
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            this.InitializeComponent();
        }


    }
}
