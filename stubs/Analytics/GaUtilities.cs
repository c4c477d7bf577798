// Stand-in for the analytics service the program reports its events to (start, close). That
// service can't be reached here, so an event is written to the log instead of being sent.
using log4net;

namespace TorviLor.Utils
{
    /// <summary>
    /// Reports a program event; here to the log.
    /// </summary>
    public static class GaUtilities
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(GaUtilities));

        public static void TrackEvent(string action)
        {
            Logger.Info("Event: " + action);
        }
    }
}
