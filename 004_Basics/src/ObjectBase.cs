namespace Basics {
    using System;

    /// <summary>
    /// Common base of the framework's data objects: it records who made the object and when
    /// (<see cref="Origin"/>), and turns error reports into exceptions.
    /// </summary>
    public class ObjectBase {

        /// <summary>
        /// Gets the originator of objects made now: user, machine and local time stamp, for example
        /// "anna@QA-PC 2024-03-02 14:05:11".
        /// </summary>
        public static string Origin_Default {
            get {
                return Environment.UserName + "@" + Environment.MachineName + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        private string Origin_ = Origin_Default;

        public ObjectBase() {
        }

        /// <summary>
        /// Copy constructor: the copy keeps the origin of <paramref name="From"/>.
        /// </summary>
        public ObjectBase(ObjectBase From) {
            if (From != null)
                Origin_ = From.Origin_;
        }

        /// <summary>
        /// Gets or sets the originator and time stamp of this object's data.
        /// </summary>
        public string Origin {
            get { return Origin_; }
            set { Origin_ = value; }
        }

        #region Exception requests

        public virtual void ExceptionRequest(string message) {
            ExceptionRequest(new Exception(message));
        }

        public virtual void ExceptionRequest(string message, Exception InnerException) {
            ExceptionRequest(new Exception(message, InnerException));
        }

        /// <summary>
        /// A plain object has nobody to report to, so the exception is thrown to the caller.
        /// </summary>
        public virtual void ExceptionRequest(Exception ex) {
            throw ex;
        }

        #endregion
    }
}
