namespace Basics {
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Collects the exceptions reported to it, passes each to the <see cref="ExceptionOccurred"/>
    /// handlers, and throws it only when <see cref="ThrowException"/> is set.
    /// </summary>
    public class ExceptionCollector : IExceptionRequester {

        /// <summary>
        /// A handler that throws every exception it is given; with it, a collector reports like a
        /// plain object.
        /// </summary>
        public static readonly ExceptionOccurredEventHandler ExceptionThrower = (sender, ex) => { throw ex; };

        private readonly List<Exception> Exceptions_ = new List<Exception>();

        public ExceptionCollector() {
        }

        public ExceptionCollector(ExceptionOccurredEventHandler ExceptionOccurred) {
            this.ExceptionOccurred += ExceptionOccurred;
        }

        /// <summary>
        /// Gets or sets whether a reported exception is thrown after it has been collected.
        /// </summary>
        public bool ThrowException { get; set; }

        /// <summary>
        /// Gets the exceptions collected since construction or the last <see cref="Exceptions_Reset"/>.
        /// </summary>
        public Exception[] Exceptions {
            get { return Exceptions_.ToArray(); }
        }

        public void Exceptions_Reset() {
            Exceptions_.Clear();
        }

        public event ExceptionOccurredEventHandler ExceptionOccurred;

        public void ExceptionRequest(string message) {
            ExceptionRequest(new Exception(message));
        }

        public void ExceptionRequest(string message, Exception InnerException) {
            ExceptionRequest(new Exception(message, InnerException));
        }

        public void ExceptionRequest(Exception ex) {
            Exceptions_.Add(ex);
            if (ExceptionOccurred != null)
                ExceptionOccurred(this, ex);
            if (ThrowException)
                throw ex;
        }
    }
}
