/*
 * Bundles what a token list view needs: callbacks for refresh handlers, the new-item menu and the
 * tokens to show, its description text and child scope nodes, and the LDAP connection, DNs and
 * configuration set it works against.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using GalteMex.ActiveDirectory.GUI;
using GalteMex.ActiveDirectory.Library;
using Microsoft.ManagementConsole;
using log4net;
using System.Security.Principal;
using System;
using System.Collections;
using GalteMex.ActiveDirectory.Library.Licensing;
using System.DirectoryServices.Protocols;
using GalteMex.ActiveDirectory.MMCv2.Core;

namespace GalteMex.ActiveDirectory.MMCv2
{
	class TokensListData
	{
		/// <summary>
		/// GetTokensFunc returns the tokens to list; ActionsPaneItemFunc builds one actions pane
		/// item.
		/// </summary>
		public delegate ActionsPaneItem ActionsPaneItemFunc();
		public delegate IEnumerable<IToken> GetTokensFunc();

		public Action<EventHandler> RegisterOnRefresh { get; set; }
		public Action<EventHandler> DeregisterOnRefresh { get; set; }
		
		public ActionsPaneItemFunc MakeNewMenu { get; set; }
		public GetTokensFunc GetTokens { get; set; }
		public string DescriptionBarText { get; set; }
		public ScopeNodeCollection ScopeNodeChildren { get; set; }
		public bool IgnoreCut { get; set; }
		public string containerDN;
		public string partitionDN;
		public LdapConnection conn;
		public GalteMexConfigurationSet confSet;
	}
}
