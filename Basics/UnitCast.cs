namespace Basics {
    using System;

    /// <summary>
    /// Base of the unit casts: identity, names and display format. The conversion to and from SI
    /// is left to the derived casts.
    /// </summary>
    public abstract class UnitCast : ObjectBase, IUnitCast, IRecurSerializable {

        /// <summary>
        /// Format of a cast until another is set: general numeric format.
        /// </summary>
        public const string FormatDefault = "g";

        private IUnitId Id_;
        private string Name_;
        private string ShortName_;
        private string Format_ = FormatDefault;

        /// <summary>
        /// Used when a cast is read back by SetObjectData.
        /// </summary>
        protected UnitCast() {
        }

        protected UnitCast(IUnitId Id, string Name, string ShortName) {
            Id_ = Id;
            Name_ = Name;
            ShortName_ = ShortName;
        }

        public IUnitId Id {
            get { return Id_; }
        }

        public string Name {
            get { return Name_; }
        }

        public string ShortName {
            get { return ShortName_; }
        }

        /// <summary>
        /// A null value sets <see cref="FormatDefault"/>; <see cref="FormatChange"/> is raised only
        /// when the format takes another value.
        /// </summary>
        public string Format {
            get { return Format_; }
            set {
                if (value == null)
                    value = FormatDefault;
                if (value == Format_)
                    return;
                Format_ = value;
                if (FormatChange != null)
                    FormatChange(this, EventArgs.Empty);
            }
        }

        public event EventHandler FormatChange;

        public abstract double ToSI(double Value);

        public abstract double FromSI(double SI);

        public override string ToString() {
            return Name_ + " [" + ShortName_ + "]";
        }

        #region IRecurSerializable Members

        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            prefix += "_";
            info.AddValue(prefix + "0", Id_);
            info.AddValue(prefix + "1", Name_);
            info.AddValue(prefix + "2", ShortName_);
            info.AddValue(prefix + "3", Format_);
            info.AddValue(prefix + "4", Origin);
        }

        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context) {
            prefix += "_";
            Id_ = info.GetValue(prefix + "0", typeof(IUnitId)) as IUnitId;
            Name_ = info.GetString(prefix + "1");
            ShortName_ = info.GetString(prefix + "2");
            Format_ = info.GetString(prefix + "3");
            Origin = info.GetString(prefix + "4");
        }

        #endregion
    }
}
