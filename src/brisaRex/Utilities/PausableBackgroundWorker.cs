/*
 * Adds a pause gate to BackgroundWorker: work that calls WaitOne blocks after Pause until Continue
 * is called, and the gate starts open.
 */
using System.ComponentModel;
using System.Threading;

namespace brisaRex.Utilities
{
    public class PausableBackgroundWorker : BackgroundWorker
    {
        private ManualResetEvent runningEvent = new ManualResetEvent(true);

        public void WaitOne()
        {
            runningEvent.WaitOne();
        }

        public void Continue()
        {
            runningEvent.Set();
        }

        public void Pause()
        {
            runningEvent.Reset();
        }

    }
}
