// Stand-in for System.DirectoryServices.Protocols.DsmlRequestDocument: the DSML v2 form of requests (used for
// debug logging): attributes of an add are <attr name=".."><value>..</value></attr>.
using System.Collections;
using System.Xml;

namespace System.DirectoryServices.Protocols
{
	public class DsmlRequestDocument
	{
		const string Ns = "urn:oasis:names:tc:DSML:2:0:core";
		readonly ArrayList requests = new ArrayList();

		public DsmlRequestDocument() { }

		public int Add(DirectoryRequest request) { return requests.Add(request); }

		public XmlDocument ToXml()
		{
			var doc = new XmlDocument();
			XmlElement batch = doc.CreateElement("batchRequest", Ns);
			doc.AppendChild(batch);
			foreach (DirectoryRequest r in requests)
			{
				XmlElement e;
				if (r is SearchRequest s)
				{
					e = El(batch, "searchRequest", "dn", s.DistinguishedName ?? "");
					e.SetAttribute("scope", s.Scope == SearchScope.Base ? "baseObject" : s.Scope == SearchScope.OneLevel ? "singleLevel" : "wholeSubtree");
					e.SetAttribute("derefAliases", "neverDerefAliases");
					if (s.SizeLimit > 0) e.SetAttribute("sizeLimit", s.SizeLimit.ToString());
					El(e, "filter", null, null).InnerText = (s.Filter ?? "").ToString();
					XmlElement attrs = El(e, "attributes", null, null);
					foreach (string a in s.Attributes) El(attrs, "attribute", "name", a);
				}
				else if (r is AddRequest a)
				{
					e = El(batch, "addRequest", "dn", a.DistinguishedName);
					foreach (DirectoryAttribute at in a.Attributes) Values(El(e, "attr", "name", at.Name), at);
				}
				else if (r is ModifyRequest m)
				{
					e = El(batch, "modifyRequest", "dn", m.DistinguishedName);
					foreach (DirectoryAttributeModification mod in m.Modifications)
					{
						XmlElement me = El(e, "modification", "name", mod.Name);
						me.SetAttribute("operation", mod.Operation.ToString().ToLowerInvariant());
						Values(me, mod);
					}
				}
				else if (r is DeleteRequest d)
					e = El(batch, "delRequest", "dn", d.DistinguishedName);
				else if (r is ModifyDNRequest n)
				{
					e = El(batch, "modDNRequest", "dn", n.DistinguishedName);
					e.SetAttribute("newrdn", n.NewName);
					e.SetAttribute("deleteoldrdn", n.DeleteOldRdn ? "true" : "false");
					if (n.NewParentDistinguishedName != null) e.SetAttribute("newSuperior", n.NewParentDistinguishedName);
				}
				else if (r is ExtendedRequest x)
				{
					e = El(batch, "extendedRequest", null, null);
					El(e, "requestName", null, null).InnerText = x.RequestName;
				}
				else
					continue;
				// Only the type is written for a control here; .NET also writes its criticality
				// and value.
				foreach (DirectoryControl c in r.Controls)
					El(e, "control", "type", c.Type);
			}
			return doc;
		}

		static XmlElement El(XmlElement parent, string name, string attr, string value)
		{
			XmlElement e = parent.OwnerDocument.CreateElement(name, Ns);
			if (attr != null) e.SetAttribute(attr, value ?? "");
			parent.AppendChild(e);
			return e;
		}

		static void Values(XmlElement e, DirectoryAttribute at)
		{
			for (int i = 0; i < at.Count; i++)
			{
				object v = at[i];
				El(e, "value", null, null).InnerText = v is byte[] ? Convert.ToBase64String((byte[])v) : v.ToString();
			}
		}
	}
}
