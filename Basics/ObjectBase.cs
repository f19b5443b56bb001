namespace Basics {
    using System;

    /// <summary>
    /// Common base of the framework's data objects: it records who made the object and when
    /// (<see cref="Origin"/>), and turns error reports into exceptions.
    /// </summary>
    public class ObjectBase : IOrigin {

        /// <summary>
        /// Gets the origin of objects made now: "&lt;computer&gt;\&lt;user&gt; &lt;short date&gt; &lt;long time&gt;",
        /// for example "QA-PC\anna 02.03.2024 14:05:11" under a German culture.
        /// </summary>
        public static string Origin_Default {
            get {
                DateTime dt = DateTime.Now;
                return Environment.MachineName + "\\" + Environment.UserName + " " + dt.ToShortDateString() + " " + dt.ToLongTimeString();
            }
        }

        /// <summary>
        /// Gets the position of the space that separates the originator from the date and time in
        /// <paramref name="Origin"/>: the first space after which the rest reads as a date and time.
        /// </summary>
        private static int Origin_Split(string Origin, out DateTime dt) {
            dt = DateTime.MinValue;
            if (Origin == null)
                return -1;
            for (int p = Origin.IndexOf(' '); p >= 0; p = Origin.IndexOf(' ', p + 1))
                if (DateTime.TryParse(Origin.Substring(p + 1), out dt))
                    return p;
            dt = DateTime.MinValue;
            return -1;
        }

        /// <summary>
        /// Gets the originator (computer and user) from an origin text; the whole text if it holds
        /// no date and time.
        /// </summary>
        public static string Origin_User(string Origin) {
            int p = Origin_Split(Origin, out _);
            return p < 0 ? (Origin ?? string.Empty) : Origin.Substring(0, p);
        }

        /// <summary>
        /// Gets the date and time from an origin text; DateTime.MinValue if it holds none.
        /// </summary>
        public static DateTime Origin_DateTime(string Origin) {
            DateTime dt;
            Origin_Split(Origin, out dt);
            return dt;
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
        public virtual string Origin {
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
