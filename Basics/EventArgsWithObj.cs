namespace Basics {
    using System;

    /// <summary>
    /// Event data carrying the object concerned.
    /// </summary>
    public class EventArgsWithObj<T> : EventArgs {

        public EventArgsWithObj(T Obj) {
            Data = Obj;
        }

        public T Data { get; set; }
    }
}
