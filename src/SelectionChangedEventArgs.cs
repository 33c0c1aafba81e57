/*
 * Event data carrying the item that became current in a selector grid, or default when none is.
 */
using System;

namespace Solvatec.Data
{
    public class SelectionChangedEventArgs<T> : EventArgs
    {
        private T selection;

        public SelectionChangedEventArgs(T selection)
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
