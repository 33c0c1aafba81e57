/*
 * Event data carrying the item chosen in a selector by Return, double-click or a subclass-handled
 * key.
 */
using System;

namespace Solvatec.Data
{
    public class SelectionMadeEventArgs<T> : EventArgs
    {
        private T selection;

        public SelectionMadeEventArgs(T selection)
        {
            this.selection = selection;
        }

        public T Selection
        {
            get { return selection; }
            set { selection = value; }
        }
    }
}
