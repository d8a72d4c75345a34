/*
 * Edits one RADIUS attribute mapping through a form whose public controls and fields the caller
 * reads after it closes. Loading sets defaults, and the condition and content combo boxes show or
 * hide the group, token-type and separator inputs that fit the chosen option. The attribute list
 * and the raw numeric id box stay in step through a fixed offset of 3, with each one's change
 * handler updating the other. Only the OK button sets doUse to true, so the caller should check it
 * before using the choices.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.Library;

namespace GalteMex.ActiveDirectory.MMCv2
{
    public partial class RADIUSAttributeDialog : Form
    {
        /// <summary>
        /// Holds the group returned by the picker; every pick overwrites it, including with null.
        /// </summary>
        public Guid? particularGroup = null;
        public bool doUse = false;

        public RADIUSAttributeDialog()
        {
            InitializeComponent();
        }

        private void RADIUSAttributeDialog_Load(object sender, EventArgs e)
        {
            conditionComboBox.SelectedIndex = 0;

            groupText.Visible = false;
            groupButton.Visible = false;
            groupLabel.Visible = false;

            ttLabel.Visible = false;
            tokenTypeComboBox.Visible = false;

            contentComboBox.SelectedIndex = 0;
            contentSeparatorTextBox.Text = "|";

            attrComboBox.SelectedIndex = 0;
            // Index 0 maps to id 3, so the first list entry shows as "3".
            rawAttrId.Text = (attrComboBox.SelectedIndex + 3 /* normal offset */).ToString();

            doUse = false;
        }

        private void OKButton_Click(object sender, EventArgs e)
        {
            doUse = true;
            Close();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            doUse = false;
            Close();
        }

        private void conditionComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            groupText.Visible = false;
            groupButton.Visible = false;
            groupLabel.Visible = false;

            ttLabel.Visible = false;
            tokenTypeComboBox.Visible = false;

            // Indices 2 and 3 are the group conditions and 4 and 5 the token-type ones; Always and
            // Never need no extra input.
            if (conditionComboBox.SelectedIndex == 2 ||
                conditionComboBox.SelectedIndex == 3)
            {
                groupText.Visible = true;
                groupButton.Visible = true;
                groupLabel.Visible = true;
            }
            else if (conditionComboBox.SelectedIndex == 4 ||
                conditionComboBox.SelectedIndex == 5)
            {
                ttLabel.Visible = true;
                tokenTypeComboBox.Visible = true;
            }
        }

        private void contentComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only the first option, which gives all group names, needs a separator to join them.
            if (contentComboBox.SelectedIndex == 0)
            {
                contentSeparatorLabel.Visible = true;
                contentSeparatorTextBox.Visible = true;
            }
            else
            {
                contentSeparatorLabel.Visible = false;
                contentSeparatorTextBox.Visible = false;
            }
        }

        private void groupButton_Click(object sender, EventArgs e)
        {
            string name = "";
            particularGroup = Utils.ShowPickGroupDialog(this, ref name);

            if (particularGroup != null)
            {
                groupText.Text = name;
            }
        }

        private void attrComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            rawAttrId.Text = (attrComboBox.SelectedIndex + 3 /* normal offset */).ToString();
        }

        private void rawAttrId_TextChanged(object sender, EventArgs e)
        {
            int index = -1;
            // A non-numeric entry makes Convert throw, which is caught as -1; for example "5"
            // gives index 2, while "abc" or an id past the list shows "Other".
            try { index = Convert.ToInt32(rawAttrId.Text) - 3; }
            catch { index = -1; }

            if (index >= 0 && index < attrComboBox.Items.Count)
            {
                attrComboBox.SelectedIndex = index;
            }
            else
            {
                attrComboBox.Text = "Other";
            }
        }
    }
}
