using System;
using System.Linq;
using Basics;
using Numerics;

namespace FilmQaWinCtrl
  {
    /// <summary>
    /// TreatmentCaseTemplate
    /// </summary>
    public class TreatmentCaseTemplate : IRecurSerializable, ICloneable, IComparable
      {
        public string Name = string.Empty;

        private System.Type[] TreatmentObjectTypes_ = new System.Type[0];

        public TreatmentCaseTemplate ()
          {
          }

        public TreatmentCaseTemplate (string Name, params System.Type[] TreatmentObjectTypes)
          {
            this.Name = Name;
            this.TreatmentObjectTypes = (ArrayReadOnlyScalar<System.Type>) TreatmentObjectTypes;
          }

        public TreatmentCaseTemplate (string Name, ITreatmentCase TreatmentCase)
          {
            this.Name = Name;

            // Types are taken in the case's object order and then sorted by FullName, because this
            // constructor writes the field directly and skips the setter's check and sort.
            ITreatmentObject[] TObj = ~TreatmentCase.TObj;

            TreatmentObjectTypes_ = new Type[TreatmentCase.TObj.Length];
            for (int i = 0; i < TreatmentObjectTypes_.Length; i++) TreatmentObjectTypes_[i] = TObj[i].GetType ();
            Array.Sort (TreatmentObjectTypes_, (t1, t2) => t1.FullName.CompareTo (t2.FullName));
          }

        /// <summary>
        /// The copy goes through the public setter, which checks and sorts the types again.
        /// </summary>
        public TreatmentCaseTemplate (TreatmentCaseTemplate From) : this (From.Name, From.TreatmentObjectTypes_)
          {
          }

        public virtual void GetObjectData (string prefix, Basics.ISerializationInfo info, Basics.IStreamingContext context)
          {
            prefix += "_";

            info.AddValue (prefix + 1.ToString (), Name);
            info.AddValue (prefix + 2.ToString (), TreatmentObjectTypes_);
          }


        public virtual void SetObjectData (string prefix, Basics.ISerializationInfo info, Basics.IStreamingContext context)
          {
            prefix += "_";

            Name = info.GetString (prefix + 1.ToString ());
            TreatmentObjectTypes = (ArrayReadOnlyScalar<System.Type>) (info.GetValue (prefix + 2.ToString (), typeof (System.Type[])) as System.Type[]);
          }

        /// <summary>
        /// Gets and sets the TreatmentObjectTypes collection. The types must be assignable to ITreatmentObject, otherwise exception is thrown.
        /// </summary>
        public ArrayReadOnlyScalar<System.Type> TreatmentObjectTypes
          {
            get { return new ArrayReadOnlyScalar<System.Type> (TreatmentObjectTypes_); }
            set
              {
                if (value == null) value = new ArrayReadOnlyScalar<System.Type> (new Type[0]);

                for (int i = 0; i < value.Length; i++)
                  {
                    if (!typeof (ITreatmentObject).IsAssignableFrom (value[i])) throw new Exception ("TreatmentCaseTemplate.set_TreatmentObjectTypes: Type '" + value[i].Name + "' is not assignable to '" + typeof (ITreatmentObject).Name + "'.");
                  }

                // Types are kept sorted by FullName. CompareTo relies on that order, and templates
                // listing the same types in a different order compare equal.
                TreatmentObjectTypes_ = value.Sort ((t1, t2) => t1.FullName.CompareTo (t2.FullName));
              }
          }

        /// <summary>
        /// Converts this to TreatmentCase. Throws Exception if TreatmentObject construction fails.
        /// </summary>
        public TreatmentCase ToTreatmentCase (TreatmentCaseHeader TreatmentCaseHeader)
          {
            try
              {
                ITreatmentObject[] TObj = new ITreatmentObject[TreatmentObjectTypes_.Length];

                // Any type that does not produce an ITreatmentObject leaves a null entry, since
                // "as" gives null instead of throwing.
                for (int i = 0; i < TObj.Length; i++) TObj[i] = RecurType.Instantiate (TreatmentObjectTypes_[i]) as ITreatmentObject;

                return new TreatmentCase (TreatmentCaseHeader, TObj);
              }

            catch (Exception exception)
              {
                // Instantiation failures are wrapped, and the original exception is kept as the
                // inner exception.
                throw new Exception ("TreatmentCaseTemplate.ToTreatmentCase: Exception instantiating TreatmentObjects.", exception);
              }
          }

        public TreatmentCase ToTreatmentCase ()
          {
            return ToTreatmentCase (new TreatmentCaseHeader ());
          }

        /// <summary>
        /// Defines the natural sorting order <see cref="TreatmentCaseTemplateColl"/> collection. Compares the treatment object type names lexically.
        /// </summary>
        public int CompareTo (object obj)
          {
            TreatmentCaseTemplate tct = obj as TreatmentCaseTemplate;

            // A non-template or null argument sorts after this one.
            if (tct == null) return -1;

            int n = Math.Min (tct.TreatmentObjectTypes_.Length, TreatmentObjectTypes_.Length); // compare dimension
            int r;

            System.Type[] q1 = TreatmentObjectTypes_;
            System.Type[] q2 = tct.TreatmentObjectTypes_;

            for (int i = 0; i < n; i++)
              {
                r = q1[i].FullName.CompareTo (q2[i].FullName);
                if (r != 0) return r;
              }

            // With an equal common prefix the shorter list sorts first. Example: [A] comes before
            // [A, B]. The Name is not compared, so templates with different names but the same
            // types compare equal.
            return q1.Length.CompareTo (q2.Length);
          }
        /// <summary>
        /// Creates a new instance of this as a copy of this.
        /// </summary>
        public object Clone ()
          {
            return new TreatmentCaseTemplate (this);
          }

        /// <summary>
        /// Overrides ToString method.
        /// </summary>
        public override string ToString ()
          {
            return Name;
          }
      }

    }
