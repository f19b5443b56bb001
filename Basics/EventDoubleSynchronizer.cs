namespace Basics {
    using System;
    using System.Threading;

    /// <summary>
    /// An <see cref="EventSynchronizer"/> with two periods: the validation event follows
    /// <see cref="ValidationPeriodAfterLast_ms"/> after the last invalidation (once changes have
    /// come to rest), but no later than <see cref="ValidationPeriodAfterFirst_ms"/> after the first
    /// one. Int32.MaxValue switches a period off.
    /// </summary>
    public class EventDoubleSynchronizer : EventSynchronizer {

        public EventDoubleSynchronizer() {
            ValidationPeriodAfterFirst_ms = 1000;
            ValidationPeriodAfterLast_ms = 250;
        }

        public int ValidationPeriodAfterFirst_ms { get; set; }

        public int ValidationPeriodAfterLast_ms { get; set; }

        /// <summary>
        /// Drops the invalidations not yet answered.
        /// </summary>
        public void VoidInvalidation() {
            CancelInvalidation();
        }

        protected override bool Rescheduling {
            get { return true; }
        }

        protected override int DueTime_ms() {
            DateTime now = DateTime.Now;
            double due = double.PositiveInfinity;
            if (ValidationPeriodAfterLast_ms != int.MaxValue)
                due = Math.Min(due, (InvalidatedLast.AddMilliseconds(ValidationPeriodAfterLast_ms) - now).TotalMilliseconds);
            if (ValidationPeriodAfterFirst_ms != int.MaxValue)
                due = Math.Min(due, (InvalidatedFirst.AddMilliseconds(ValidationPeriodAfterFirst_ms) - now).TotalMilliseconds);
            if (double.IsPositiveInfinity(due))
                return Timeout.Infinite;
            return (int)Math.Max(0.0, Math.Min(due, int.MaxValue - 1));
        }
    }
}
