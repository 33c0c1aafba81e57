/*
 * Declares the generic handler signature for selection-made events, typed by T.
 */
namespace Solvatec.Data
{
    public delegate void SelectionMadeEventHandler<T>(object sender, SelectionMadeEventArgs<T> e);
}
