/*
 * Event data holding one settable message string, sent with the selector's customEvent.
 */
using System;

namespace Solvatec.Data
{
    public class CustomEventArgs : EventArgs
    {
        private string message;

        public CustomEventArgs(string message)
        {
            this.message = message;
        }

        public string Message
        {
            get { return message; }
            set { message = value; }
        }
    }
}
