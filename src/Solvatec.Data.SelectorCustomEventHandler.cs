/*
 * Declares the non-generic handler signature for events carrying CustomEventArgs.
 */
namespace Solvatec.Data
{
    public delegate void SelectorCustomEventHandler(object sender, CustomEventArgs e);
}
