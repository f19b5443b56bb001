namespace Basics {
    using System;

    /// <summary>
    /// An object that reports errors through <see cref="ExceptionOccurred"/> when someone listens,
    /// and throws them otherwise.
    /// </summary>
    public interface IExceptionRequester {

        void ExceptionRequest(string message);

        void ExceptionRequest(string message, Exception InnerException);

        void ExceptionRequest(Exception ex);

        event ExceptionOccurredEventHandler ExceptionOccurred;
    }
}
