/*
 * Declares callback shapes for foreground-window events and for child windows added to or removed
 * from a parent, with both handles passed as ints.
 */
using ObtaDor.Events;

namespace ObtaDor
{
    public delegate void ForegroundWindowHandler(object sender, ForegroundWindowEventArgs e);

    public enum ChildWindowStateChangeType
    {
        ChildWindowAdded = 0,
        ChildWindowRemoved = 1
    }

    public delegate void ChildWindowChangeHandler(int hWndParent, int hWndChild, ChildWindowStateChangeType changeType);
}
