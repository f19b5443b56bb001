namespace Basics {
    using System;

    /// <summary>
    /// An <see cref="ObjectBase"/> that keeps a <see cref="DataChanged"/> flag. Setting the flag to
    /// true reports a modification through <see cref="DataModified"/> every time, while
    /// <see cref="DataChangedChanged"/> is raised only when the flag takes another value.
    /// </summary>
    public class ObjectBaseChangeableModifiable : ObjectBase, IChangeable, IModifiable {

        private bool DataChanged_ = false;

        public ObjectBaseChangeableModifiable() {
        }

        public ObjectBaseChangeableModifiable(ObjectBase From)
            : base(From) {
        }

        public virtual bool DataChanged {
            get { return DataChanged_; }
            set {
                bool changed = DataChanged_ != value;
                DataChanged_ = value;
                if (changed && (DataChangedChanged != null))
                    DataChangedChanged(this, EventArgs.Empty);
                if (value && (DataModified != null))
                    DataModified(this, EventArgs.Empty);
            }
        }

        public event EventHandler DataChangedChanged;

        public event EventHandler DataModified;
    }
}
