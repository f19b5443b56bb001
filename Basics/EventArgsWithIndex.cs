namespace Basics {
    using System;

    /// <summary>
    /// Event data naming the position of the element concerned.
    /// </summary>
    public class EventArgsWithIndex : EventArgs {

        public EventArgsWithIndex() {
        }

        public EventArgsWithIndex(int Index) {
            this.Index = Index;
        }

        public int Index { get; set; }
    }
}
