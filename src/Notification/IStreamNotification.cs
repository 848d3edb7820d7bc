/*
 * The three notifications a listener receives: streaming started, streaming stopped, and the OBS
 * process exiting.
 */
namespace JamCast.Runtime.Notification
{
    public interface IStreamNotification
    {
        void StreamingStarted();
        void StreamingStopped();

        void OBSExited();
    }
}
