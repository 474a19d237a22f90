/*
 * Contract a server host provides: its FSData, text display, stopping, port errors.
 */
namespace RemoteFlightServer
{
    public interface IServerHost
    {
        FSData fs { get; }
        void displayText(string msg);
        void stopServerSafe();
        void showPortError(int port);
    }
}
