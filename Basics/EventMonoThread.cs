namespace Basics {
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// One background thread that runs work one piece after another: <see cref="EventAction"/>
    /// on each <see cref="Invoke"/> (requests made while a run is pending are merged into it), and
    /// single actions handed to <see cref="InvokeOnce"/>.
    /// </summary>
    public class EventMonoThread : IExceptionRequester, IDisposable {

        private readonly object Lock_ = new object();
        private readonly Queue<EventHandler> Once_ = new Queue<EventHandler>();
        private readonly Thread Thread_;
        private bool ActionPending_ = false;
        private bool Disposed_ = false;

        public EventMonoThread() {
            Thread_ = new Thread(Run);
            Thread_.IsBackground = true;
            Thread_.Name = "EventMonoThread";
            Thread_.Start();
        }

        /// <summary>
        /// Gets or sets the object named as sender of the actions.
        /// </summary>
        public object Owner { get; set; }

        /// <summary>
        /// The work run on each <see cref="Invoke"/>.
        /// </summary>
        public event EventHandler EventAction;

        /// <summary>
        /// Requests a run of <see cref="EventAction"/>; while one is pending, the request is merged
        /// into it.
        /// </summary>
        public void Invoke() {
            lock (Lock_) {
                if (Disposed_)
                    return;
                ActionPending_ = true;
                Monitor.Pulse(Lock_);
            }
        }

        /// <summary>
        /// Runs <paramref name="Action"/> once on the thread, after the work queued before it.
        /// </summary>
        public void InvokeOnce(EventHandler Action) {
            lock (Lock_) {
                if (Disposed_)
                    return;
                Once_.Enqueue(Action);
                Monitor.Pulse(Lock_);
            }
        }

        private void Run() {
            while (true) {
                EventHandler work = null;
                lock (Lock_) {
                    while (!Disposed_ && Once_.Count == 0 && !ActionPending_)
                        Monitor.Wait(Lock_);
                    if (Disposed_)
                        return;
                    if (Once_.Count > 0)
                        work = Once_.Dequeue();
                    else {
                        ActionPending_ = false;
                        work = EventAction;
                    }
                }
                if (work == null)
                    continue;
                try {
                    work(Owner ?? this, EventArgs.Empty);
                } catch (Exception ex) {
                    ExceptionRequest("EventMonoThread: Exception in thread action.", ex);
                }
            }
        }

        /// <summary>
        /// Ends the thread after the piece of work it is running; queued work is dropped.
        /// </summary>
        public void Dispose() {
            lock (Lock_) {
                Disposed_ = true;
                Once_.Clear();
                Monitor.PulseAll(Lock_);
            }
        }

        #region IExceptionRequester Members

        public event ExceptionOccurredEventHandler ExceptionOccurred;

        public void ExceptionRequest(string message) {
            ExceptionRequest(new Exception(message));
        }

        public void ExceptionRequest(string message, Exception InnerException) {
            ExceptionRequest(new Exception(message, InnerException));
        }

        /// <summary>
        /// Goes to the ExceptionOccurred handlers; without any, it is thrown.
        /// </summary>
        public void ExceptionRequest(Exception ex) {
            if (ExceptionOccurred != null)
                ExceptionOccurred(this, ex);
            else
                throw ex;
        }

        #endregion
    }
}
