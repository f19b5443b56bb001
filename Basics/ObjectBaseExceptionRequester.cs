namespace Basics {
    using System;

    /// <summary>
    /// An <see cref="ObjectBase"/> whose error reports go to the <see cref="ExceptionOccurred"/>
    /// handlers when there are any, and are thrown otherwise.
    /// </summary>
    public class ObjectBaseExceptionRequester : ObjectBase, IExceptionRequester {

        public ObjectBaseExceptionRequester() {
        }

        public ObjectBaseExceptionRequester(ObjectBase From)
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
