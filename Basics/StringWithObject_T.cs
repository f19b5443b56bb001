namespace Basics {

    /// <summary>
    /// A text shown in a list (combo box, check box list, menu) together with the object it stands
    /// for; <see cref="ToString"/> gives the text.
    /// </summary>
    public class StringWithObject<T> {

        public StringWithObject(string Text, T Object) {
            this.Text = Text;
            this.Object = Object;
        }

        public string Text { get; set; }

        public T Object { get; set; }

        /// <summary>
        /// Gets or sets further data the caller attaches.
        /// </summary>
        public object Tag { get; set; }

        public override string ToString() {
            return Text;
        }
    }
}
