/*
 * Single-field form whose Done button only closes it; callers read the entered value from the
 * public secretBox.
 */
using System;
using System.Windows.Forms;

namespace GalteMex.ActiveDirectory.MMCv2
{
    public partial class PasswordEditDialog : Form
    {
        public PasswordEditDialog()
        {
            InitializeComponent();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void PasswordEditDialog_Load(object sender, EventArgs e)
        {
        }
    }
}
