namespace Basics {

    /// <summary>
    /// A text shown in a list together with an object of any type.
    /// </summary>
    public class StringWithObject : StringWithObject<object> {

        public StringWithObject(string Text, object Object)
            : base(Text, Object) {
        }
    }
}
