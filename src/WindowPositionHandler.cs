/*
 * Declares the callback shape for window position changes.
 */
using System.Windows;
using ObtaDor.Events;

namespace ObtaDor
{
    public delegate void WindowPositionHandler(object sender, WindowPositionEventArgs e);
}
