namespace Basics {

    /// <summary>
    /// Event data of a value about to be replaced: the old and the new value, the position, and
    /// <see cref="Replace"/>, which a handler clears to refuse the replacement.
    /// </summary>
    public class EventArgsWithObjReplacement<T> : EventArgsWithIndex {

        public EventArgsWithObjReplacement() {
            Replace = true;
        }

        public T OldData { get; set; }

        public T NewData { get; set; }

        public bool Replace { get; set; }
    }
}
