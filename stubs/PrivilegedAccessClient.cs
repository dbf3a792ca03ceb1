// Stand-in for the client of the host's privileged helper service, which is not here: it is
// returned and does nothing else.
namespace SMARTInkBase
{
    public class PrivilegedAccessClient
    {
        public static PrivilegedAccessClient StartInstance(bool waitForService)
        {
            return new PrivilegedAccessClient();
        }
    }
}
