/*
 * Declares the callback shape raised when a window departs.
 */
using ObtaDor.Events;

namespace ObtaDor
{
    public delegate void WindowDepartedHandler(object sender, WindowDepartedEventArgs e);
}
