/*
 * Keeps a list of position handlers for each window handle and calls them when an update for that
 * handle arrives. Every read and write of the map happens under one lock, so subscribing,
 * unsubscribing, window removal and dispatch never overlap, and handlers run while that lock is
 * held.
 */
using System.Collections.Generic;
using ObtaDor.Events;

namespace ObtaDor
{
	internal class WindowPositionNotifier
	{
		private object _subscriberLockObject = new object();
		private Dictionary<System.IntPtr, List<WindowPositionHandler>> _subscribers = new Dictionary<System.IntPtr, List<WindowPositionHandler>>();
		
		internal WindowPositionNotifier() {}

		internal void AddSubscriber(System.IntPtr hWnd, WindowPositionHandler handler)
		{
			lock (_subscriberLockObject)
			{
				if(!_subscribers.ContainsKey(hWnd))
				{
					_subscribers[hWnd] = new List<WindowPositionHandler>();
				}	
				// A handler already listed for this handle is not added again, so it runs once per
				// update.
				if(!_subscribers[hWnd].Contains(handler))
				{
					_subscribers[hWnd].Add(handler);
				}	
			}
		}
		
		internal void RemoveSubscriber(System.IntPtr hWnd, WindowPositionHandler handler)
		{
			lock (_subscriberLockObject)
			{
				if(_subscribers.ContainsKey(hWnd) && _subscribers[hWnd].Contains(handler))
				{
					_subscribers[hWnd].Remove(handler);
					// Dropping an emptied list means the map only holds handles that still have
					// subscribers.
					if(_subscribers[hWnd].Count == 0) _subscribers.Remove(hWnd);
				}
			}
		}
		
		internal void RemoveWindow(System.IntPtr hWnd)
		{
			lock (_subscriberLockObject)
			{
				if(_subscribers.ContainsKey(hWnd))
				{
					_subscribers.Remove(hWnd);
				}
			}
		}
		
		internal void UpdatePosition(System.IntPtr hWnd, WindowPositionEventArgs e)
		{
			lock (_subscriberLockObject)
			{
				if(_subscribers.ContainsKey(hWnd))
				{
					foreach (WindowPositionHandler subscriber in _subscribers[hWnd])
					{
						// Each handler receives this notifier as the sender.
						subscriber(this, e);
					}
				}
			}
		}
	}
}
