/*
 * Key event data that also carries a ReloadData flag for key handlers.
 */
using System.Windows.Forms;

namespace Solvatec.Data
{
    public class ExtendedKeyEventArgs : KeyEventArgs
    {
        public ExtendedKeyEventArgs(Keys keyData) : base(keyData)
        {
        }

        public bool ReloadData { get; set; }
    }
}
