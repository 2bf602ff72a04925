/*
 * Runs an action after a number of seconds, and again every that many seconds when it repeats.
 * What the action throws goes to onException, so a failing action does not stop the timer.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECTimer : IDisposable
    {
        public Action<string, Exception> onException;           //exception="where, exception"

        private readonly Action action_;                        //what to run
        private readonly Timer timer_;                          //the clock

        //-----------------------------------------------------------------------
        // action ..... what to run
        // seconds .... the delay, and the period when repeating
        // repeat ..... true = run every seconds until disposed
        // now ........ true = also run once straight away
        //-----------------------------------------------------------------------
        public SOLNOTECTimer(Action action, int seconds, bool repeat, bool now)
        {
            action_ = action;
            timer_ = new Timer(cpFire, null, now ? 0 : seconds * 1000, repeat ? seconds * 1000 : Timeout.Infinite);
        }

        private void cpFire(object state)
        {
            try { action_(); }
            catch (Exception ex) { onException?.Invoke("SOLNOTEC.Support.SOLNOTECTimer", ex); }
        }

        public void Dispose()
        {
            timer_.Dispose();
        }
    }

    //===========================================================================
    // Calls onTimedout every given number of seconds on a thread of its own,
    // at a lower priority when lowPriority is set.
    //===========================================================================
    public class SOLNOTECPolling : IDisposable
    {
        public Action<string, Exception> onException;           //exception="where, exception"
        public Action onTimedout;                               //the period is over

        private bool lowPriority_ = true;
        public bool lowPriority { get { return lowPriority_; } set { lowPriority_ = value; } }

        private readonly ManualResetEvent stop_ = new ManualResetEvent(false);    //set by Dispose

        public void Start(int seconds)
        {
            Thread thread = new Thread(() =>
            {
                while (!stop_.WaitOne(seconds * 1000))
                {
                    try { onTimedout?.Invoke(); }
                    catch (Exception ex) { onException?.Invoke("SOLNOTEC.Support.SOLNOTECPolling", ex); }
                }
            });
            thread.IsBackground = true;
            thread.Priority = lowPriority_ ? ThreadPriority.BelowNormal : ThreadPriority.Normal;
            thread.Start();
        }

        public void Dispose()
        {
            stop_.Set();
        }
    }
}
