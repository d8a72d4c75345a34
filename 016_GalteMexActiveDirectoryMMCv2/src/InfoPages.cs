// Property pages that only show information: the page shown instead of the installation details to users
// without full permission, and the page describing the GalteMex configuration set.
using System;
using System.Linq;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.Library;

namespace GalteMex.ActiveDirectory.MMCv2
{
	public class NotAdminPage : UserControl, IPropertyPageControl
	{
		public NotAdminPage()
		{
			Controls.Add(new Label { Name = "lblNotAdmin", Dock = DockStyle.Fill, Text = "Full Control permission on GalteMex is required to view and change the remaining settings." });
		}

		public TokenPropertyPage page { get; set; }
		string IPropertyPageControl.MMCGetTitle() { return "Settings"; }
		void IPropertyPageControl.OnMMCInitialise() { page.Dirty = false; }
		bool IPropertyPageControl.OnMMCApply() { return true; }
	}

	/// <summary>The configuration set: the server connected to, its configuration DN, its instances and partitions.</summary>
	public class ConfigSetPage : UserControl, IPropertyPageControl
	{
		readonly GalteMexConfigurationSet configSet;
		readonly TextBox txtInfo = new TextBox { Name = "txtInfo", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };

		public ConfigSetPage(GalteMexConfigurationSet configSet)
		{
			this.configSet = configSet;
			Controls.Add(txtInfo);
		}

		public TokenPropertyPage page { get; set; }
		string IPropertyPageControl.MMCGetTitle() { return "Configuration Set"; }

		void IPropertyPageControl.OnMMCInitialise()
		{
			txtInfo.Lines = new[] { "Connected to: " + configSet.HostAndPort, "Configuration: " + configSet.ConfigurationDN, "", "Instances:" }
				.Concat(configSet.Instances.Select(i => "  " + i.HostAndPort))
				.Concat(new[] { "", "Partitions:" })
				.Concat(configSet.Partitions.Select(p => "  " + p.DN)).ToArray();
			page.Dirty = false;
		}

		bool IPropertyPageControl.OnMMCApply() { return true; }
	}
}
