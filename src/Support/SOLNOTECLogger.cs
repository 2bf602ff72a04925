/*
 * The driver's log buffer. Log queues a line; while the logger is started each queued line is
 * handed to displayMessage in order, and lines logged while it is stopped wait for the next
 * Start.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.Support
{
    public class SOLNOTECLogger
    {
        public Action<string> displayMessage;                   //shows one line

        private readonly Queue<string> lines_ = new Queue<string>();    //lines not shown yet
        private bool started_ = false;                          //true = show lines as they come

        public void Start()
        {
            lock (lines_) { started_ = true; }
            cpFlush();
        }

        public void Stop()
        {
            lock (lines_) { started_ = false; }
        }

        public void Log(string text)
        {
            lock (lines_) { lines_.Enqueue(text); }
            cpFlush();
        }

        //-----------------------------------------------------------------------
        // show what is queued, while started and someone shows it
        //-----------------------------------------------------------------------
        private void cpFlush()
        {
            while (true)
            {
                string text;
                Action<string> display = displayMessage;
                lock (lines_)
                {
                    if (!started_ || display == null || lines_.Count == 0) { return; }
                    text = lines_.Dequeue();
                }
                display(text);
            }
        }
    }
}
