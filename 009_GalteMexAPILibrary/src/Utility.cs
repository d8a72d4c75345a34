/*
 * Provides a mutable two-value holder, a registry reader and three XPath helpers over XDocument.
 * GetRegistryInt turns every read failure or non-integer value into null, so callers choose their
 * own defaults. The XPath helpers all check in the same order: null document, null namespace
 * manager, then blank path. Each then looks up the first matching element and throws
 * InvalidOperationException when none matches. Only after that does it read, write or remove the
 * element.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Win32;

namespace GalteMex.API.Library
{
    /// <summary>
    /// Both members are settable, so a holder can fill Second after construction.
    /// </summary>
    internal class Pair<T1, T2>
    {
        internal T1 First { get; set; }
        internal T2 Second { get; set; }

        internal Pair(T1 f, T2 s)
        {
            First = f;
            Second = s;
        }
    }

    public static class Utility
    {
        internal static int? GetRegistryInt(string key, string value)
        {
            try
            {
                // The default passed is null, so a missing key or value yields null; the as-cast
                // also maps a value of another type, such as a string, to null.
                return Registry.GetValue(key, value, null) as int?;
            }
            catch
            {
                // Errors such as denied access are swallowed, so callers just see no value.
                return null;
            }
        }

        public static void SetXpathValue(XDocument xdoc, XmlNamespaceManager nm, string path, string value)
        {
            if (xdoc == null)
            {
                throw new ArgumentNullException("XDocument");
            }
            if (nm == null)
            {
                throw new ArgumentNullException("XmlNamespaceManager");
            }
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentNullException("XPath");
            }
            // Only the first match is taken, so a path matching several elements affects just the
            // first.
            XElement xe = xdoc.XPathSelectElement(path, nm);
            if (xe == null)
            {
                throw new System.InvalidOperationException(
                    string.Format("Invalid XPath '{0}': node not found", path));
            }
            // A null value empties the element, and setting Value replaces any child elements with
            // that text.
            xe.Value = value ?? string.Empty;
        }

        public static string GetXpathValue(XDocument xdoc, XmlNamespaceManager nm, string path)
        {
            if (xdoc == null)
            {
                throw new ArgumentNullException("XDocument");
            }
            if (nm == null)
            {
                throw new ArgumentNullException("XmlNamespaceManager");
            }
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentNullException("XPath");
            }
            XElement xe = xdoc.XPathSelectElement(path, nm);
            if (xe == null)
            {
                throw new System.InvalidOperationException(
                    string.Format("Invalid XPath '{0}': node not found", path));
            }
            // For an element with children this is the concatenated text of all descendants.
            return xe.Value;
        }

        public static void RemoveXpathNode(XDocument xdoc, XmlNamespaceManager nm, string path)
        {
            if (xdoc == null)
            {
                throw new ArgumentNullException("XDocument");
            }
            if (nm == null)
            {
                throw new ArgumentNullException("XmlNamespaceManager");
            }
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentNullException("XPath");
            }
            XElement xe = xdoc.XPathSelectElement(path, nm);
            if (xe == null)
            {
                throw new System.InvalidOperationException(
                    string.Format("Invalid XPath '{0}': node not found", path));
            }
            // The matched element is detached together with its whole subtree.
            xe.Remove();
        }
    }
}
