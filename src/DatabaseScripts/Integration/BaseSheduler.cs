/*
 * Drives the derived schedulers. The constructor starts a timer that ticks at once and then every
 * interval milliseconds; each tick only sets eventNextPass. A background thread calls DoRealWork
 * and then waits for the next tick. Dispose sets ended, stops the timer and wakes the thread for
 * its last check. The paused and ended flags are guarded by syncObj because callers and the worker
 * use them from different threads.
 */
using System;
using System.Threading;

using DataExchange.Types;
using DataExchange.Interfaces;


namespace DataExchange.Sheduler
{
    public abstract class BaseSheduler : DataExchangeServiceProvider, IDisposable
    {
        readonly protected object syncObj = new object();
        // Time interval in milliseconds
        protected Int32 interval;
        protected DateTime start;
        protected ManualResetEvent eventNextPass;
        protected Timer timerNextPass;
        protected bool paused;
        protected bool ended;
        protected Thread workThread;


        // e.g. 1000 = 1s
        protected BaseSheduler(Int32 timerInterval)
            : base()
        {
            interval = timerInterval;
            start = DateTime.UtcNow;
            eventNextPass = new ManualResetEvent(false);
            timerNextPass = new Timer(new TimerCallback(timerNextPass_Elapsed), null, 0, interval);
            workThread = new Thread(new ThreadStart(ShedulerThread));
            // a pass that Dispose interrupts must not keep the process alive
            workThread.IsBackground = true;
            workThread.Start();
        }

        protected void timerNextPass_Elapsed(Object stateInfo)
        {
            eventNextPass.Set();
        }

        protected abstract void DoRealWork();

        protected virtual void ShedulerThread()
        {
            while (true)
            {
                if (IsEnd)
                    break;
                // allow pausing of scheduler job
                if (!ShedulerPaused)
                {
                    // A failing pass is logged and the loop goes on, so one error does not end the
                    // thread.
                    try
                    {
                        DoRealWork();
                    }
                    catch (Exception ex)
                    {
                        IDataExchangeService serviceObject = DataExchangeService;
                        if (serviceObject != null)
                        {
                            serviceObject.DataExchangeLogger.LogError(this, "Unexpected exception in scheduler!");
                            serviceObject.DataExchangeLogger.LogException(this, ex);
                        }
                    }
                }
                // Resetting after the pass drops ticks that came while DoRealWork ran: with a
                // 10000 ms interval and a 25 s pass, the next pass starts at the 30 s tick, not at
                // once.
                eventNextPass.Reset();
                eventNextPass.WaitOne();
            }
        }

        protected virtual bool IsEnd
        {
            get
            {
                bool ret;
                lock (syncObj)
                {
                    ret = ended;
                }
                return ret;
            }
        }

        /// <summary>
        /// paused starts false, so passes run as soon as the scheduler is built; while paused the
        /// thread still wakes on each tick but skips the work.
        /// </summary>
        protected bool ShedulerPaused
        {
            get
            {
                bool ret;
                lock (syncObj)
                {
                    ret = paused;
                }
                return ret;
            }
            set
            {
                lock (syncObj)
                {
                    paused = value;
                }
            }
        }

        #region IDisposable Members

        public virtual void Dispose()
        {
            lock (syncObj)
            {
                ended = true;
            }
            timerNextPass.Dispose();
            // The disposed timer no longer sets the event, so this wakes a waiting worker to see
            // IsEnd and leave the loop.
            eventNextPass.Set();
        }

        #endregion

        #region Public Methods
        public virtual void StartShedule()
        {
            ShedulerPaused = false;
        }

        public virtual void StopShedule()
        {
            ShedulerPaused = true;
        }
        #endregion
    }
}
