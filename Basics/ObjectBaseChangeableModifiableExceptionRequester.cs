namespace Basics {
    using System;

    /// <summary>
    /// An <see cref="ObjectBaseChangeableModifiable"/> whose error reports go to the
    /// <see cref="ExceptionOccurred"/> handlers when there are any, and are thrown otherwise.
    /// </summary>
    public class ObjectBaseChangeableModifiableExceptionRequester : ObjectBaseChangeableModifiable, IExceptionRequester {

        public ObjectBaseChangeableModifiableExceptionRequester() {
        }

        public ObjectBaseChangeableModifiableExceptionRequester(ObjectBase From)
            : base(From) {
        }

        public event ExceptionOccurredEventHandler ExceptionOccurred;

        public override void ExceptionRequest(Exception ex) {
            if (ExceptionOccurred != null)
                ExceptionOccurred(this, ex);
            else
                throw ex;
        }
    }
}
