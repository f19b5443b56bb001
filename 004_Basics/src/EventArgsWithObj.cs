namespace Basics {
    using System;

    /// <summary>
    /// Event data carrying the object concerned.
    /// </summary>
    public class EventArgsWithObj<T> : EventArgs {

        public EventArgsWithObj() {
        }

        public EventArgsWithObj(T Obj) {
            this.Obj = Obj;
        }

        public T Obj { get; set; }
    }
}
