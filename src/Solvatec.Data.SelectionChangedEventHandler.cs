/*
 * Declares the generic handler signature for selection-changed events, typed by T.
 */
namespace Solvatec.Data
{
    public delegate void SelectionChangedEventHandler<T>(object sender, SelectionChangedEventArgs<T> e);
}
