/*
 * Stand-in for the analytics service that usage events were sent to, which can't be had here.
 * Each event is written to System.Diagnostics.Trace; nothing goes over the network.
 */
using System.Diagnostics;

namespace HeicViewer.Utils
{
    public static class GAManager
    {
        public static void SendEvent(string category, string action, string label, int value, bool nonInteraction)
        {
            Trace.WriteLine(string.Format("Event {0} / {1} / {2} = {3} (non-interaction: {4})", category, action, label, value, nonInteraction));
        }
    }
}
