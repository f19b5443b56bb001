namespace Basics {
    using System;

    /// <summary>
    /// Handles an exception that an <see cref="IExceptionRequester"/> reports instead of throwing it.
    /// </summary>
    /// <param name="sender">The object or type that reports the exception.</param>
    /// <param name="ex">The reported exception.</param>
    public delegate void ExceptionOccurredEventHandler(object sender, Exception ex);
}
