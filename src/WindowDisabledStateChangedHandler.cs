/*
 * Declares the callback shape for a window's disabled state changing.
 */
using ObtaDor.Events;

namespace ObtaDor
{
    public delegate void WindowDisabledStateChangedHandler(object sender, WindowDisabledStateChangedEventArgs e);
}
