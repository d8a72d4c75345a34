/*
 * Holds the list view and selected nodes of a selection and orders selections by their selection
 * string alone.
 */
using System;
using Microsoft.ManagementConsole;

namespace GalteMex.ActiveDirectory.MMCv2
{
    class TokensSelectionObject : IComparable
    {
        private readonly string selectionString;
        internal Node[] SelectedNodes { get; private set; }

        internal TokensListView View { get; private set; }

        internal TokensSelectionObject(TokensListView view, string selectionString, Node[] selectedNodes)
        {
            this.View = view;
            this.selectionString = selectionString;
            this.SelectedNodes = selectedNodes;
        }

        /// <summary>
        /// Compares only selectionString, using string.CompareTo. Passing null or any other type
        /// throws ArgumentException instead of returning an order.
        /// </summary>
        public int CompareTo(object obj)
        {
            TokensSelectionObject tso = obj as TokensSelectionObject;
            if (tso == null)
                throw new ArgumentException("Object is not a TokensSelectionObject");

            return this.selectionString.CompareTo(tso.selectionString);
        }

    }
}
