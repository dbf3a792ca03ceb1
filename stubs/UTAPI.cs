// Stand-in for the usage-tracking service, which is not here: an event is written on one console
// line.
using System;

namespace UTAPI
{
    public class UTEnum
    {
        public enum Events
        {
            SMART_INK_APP_INFO
        }

        public enum Methods
        {
            SMART_INK_PERSONAL_NULL_OVERLAY
        }
    }

    public class Event
    {
        private readonly UTEnum.Events _event;
        private readonly UTEnum.Methods _method;

        public Event(UTEnum.Events eventId, UTEnum.Methods method)
        {
            _event = eventId;
            _method = method;
        }

        public void log()
        {
            Console.WriteLine("Usage event {0} {1}", _event, _method);
        }
    }
}
