namespace Basics {
    using System;
    using System.ComponentModel;
    using System.Threading;

    /// <summary>
    /// Collects invalidations and answers them with one <see cref="ValidationEvent"/> a validation
    /// period after the first of them, so a burst of changes leads to one update. The event is
    /// raised on the thread of <see cref="Owner"/> when one is set, and never re-entered: an
    /// invalidation while the event runs leads to one more event after it.
    /// </summary>
    public class EventSynchronizer : IExceptionRequester, IDisposable {

        private readonly object Lock_ = new object();
        private readonly Timer Timer_;
        private bool Enabled_ = true;
        private bool Invalid_ = false;
        private bool Scheduled_ = false;
        private bool ValidationEventActive_ = false;

        public EventSynchronizer() {
            ValidationPeriod_ms = 100;
            EnableOnInvalidation = true;
            Timer_ = new Timer(Timer_Elapsed, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Gets or sets the delay from an invalidation to the validation event.
        /// </summary>
        public int ValidationPeriod_ms { get; set; }

        /// <summary>
        /// Gets or sets whether an invalidation enables a disabled synchronizer.
        /// </summary>
        public bool EnableOnInvalidation { get; set; }

        /// <summary>
        /// Gets or sets the object on whose thread the validation event is raised (a control);
        /// without one, it is raised on a timer thread.
        /// </summary>
        public ISynchronizeInvoke Owner { get; set; }

        /// <summary>
        /// Gets whether the validation event is running.
        /// </summary>
        public bool ValidationEventActive {
            get { return ValidationEventActive_; }
        }

        public bool Disposed { get; private set; }

        /// <summary>
        /// Gets or sets whether validation events are raised. A disabled synchronizer keeps its
        /// invalidations, and enabling it schedules the event they are owed.
        /// </summary>
        public bool Enabled {
            get { return Enabled_; }
            set {
                if (Enabled_ == value)
                    return;
                lock (Lock_) {
                    Enabled_ = value;
                    if (value && Invalid_)
                        Schedule();
                }
                if (EnabledChanged != null)
                    EnabledChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler EnabledChanged;

        public event EventHandler ValidationEvent;

        /// <summary>
        /// Marks the data invalid; the validation event follows after the validation period.
        /// </summary>
        public void Invalidate() {
            if (Disposed)
                return;
            if (!Enabled_ && EnableOnInvalidation)
                Enabled = true;
            lock (Lock_) {
                if (!Invalid_)
                    InvalidatedFirst = DateTime.Now;
                InvalidatedLast = DateTime.Now;
                Invalid_ = true;
                if (Enabled_ && !ValidationEventActive_)
                    Schedule();
            }
        }

        /// <summary>
        /// Drops the invalidations not yet answered.
        /// </summary>
        public void CancelInvalidation() {
            lock (Lock_) {
                Invalid_ = false;
                Scheduled_ = false;
                Timer_.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        protected DateTime InvalidatedFirst { get; private set; }

        protected DateTime InvalidatedLast { get; private set; }

        /// <summary>
        /// Gets the delay of the validation event from now, or Timeout.Infinite for none.
        /// </summary>
        protected virtual int DueTime_ms() {
            return Math.Max(0, ValidationPeriod_ms);
        }

        /// <summary>
        /// Starts the timer; called with the lock held.
        /// </summary>
        protected void Schedule() {
            if (Scheduled_ && !Rescheduling)
                return;
            int due = DueTime_ms();
            Scheduled_ = due != Timeout.Infinite;
            Timer_.Change(due, Timeout.Infinite);
        }

        /// <summary>
        /// Gets whether a further invalidation moves a scheduled event (see EventDoubleSynchronizer).
        /// </summary>
        protected virtual bool Rescheduling {
            get { return false; }
        }

        private void Timer_Elapsed(object state) {
            ISynchronizeInvoke owner = Owner;
            try {
                if (owner != null && owner.InvokeRequired)
                    owner.BeginInvoke(new Action(Validate), null);
                else
                    Validate();
            } catch (InvalidOperationException) {
                // The owner has no window (yet or any more): the event is raised here instead.
                Validate();
            }
        }

        private void Validate() {
            lock (Lock_) {
                Scheduled_ = false;
                if (Disposed || !Enabled_ || !Invalid_ || ValidationEventActive_)
                    return;
                Invalid_ = false;
                ValidationEventActive_ = true;
            }
            try {
                if (ValidationEvent != null)
                    ValidationEvent(this, EventArgs.Empty);
            } catch (Exception ex) {
                ExceptionRequest("EventSynchronizer.ValidationEvent: Exception in validation event.", ex);
            } finally {
                lock (Lock_) {
                    ValidationEventActive_ = false;
                    if (Invalid_ && Enabled_ && !Disposed)
                        Schedule();
                }
            }
        }

        public void Dispose() {
            lock (Lock_) {
                if (Disposed)
                    return;
                Disposed = true;
                Timer_.Dispose();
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

        public void ExceptionRequest(Exception ex) {
            if (ExceptionOccurred != null)
                ExceptionOccurred(this, ex);
            else
                throw ex;
        }

        #endregion
    }
}
