/*
 * Declares the callback shape for top-level desktop window notifications.
 */
using ObtaDor.Events;

namespace ObtaDor
{
    public delegate void TopLevelDesktopEventHandler(object sender, TopLevelDesktopWindowEventArgs e);
}
