/*
 * Declares the callback shape raised when a window arrives.
 */
using ObtaDor.Events;

namespace ObtaDor
{
    public delegate void WindowArrivedHandler(object sender, WindowArrivedEventArgs e);
}
