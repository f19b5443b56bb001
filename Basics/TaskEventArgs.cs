namespace Basics {
    using System;

    /// <summary>
    /// Event data naming a queued task by its Guid.
    /// </summary>
    public class TaskEventArgs : EventArgs {

        public TaskEventArgs(Guid TaskId) {
            this.TaskId = TaskId;
        }

        public Guid TaskId { get; private set; }
    }
}
