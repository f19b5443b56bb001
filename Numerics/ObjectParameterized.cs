using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Basics;

namespace Numerics
{
    /// <summary>
    /// Base of objects that are described by named scalar parameters, such as the coefficients of
    /// fitted functions. The parameters are the public double and double[] properties that the
    /// derived classes declare (A, B, C, Coeff, ...), in the order of their declaration.
    /// </summary>
    public class ObjectParameterized : ObjectBaseExceptionRequester, IParameterizedObject, IRecurSerializable
    {
        #region Constructors

        protected ObjectParameterized() { }

        /// <summary>Copy constructor; derived classes copy their own parameters.</summary>
        protected ObjectParameterized(ObjectParameterized From) : base(From) { }

        #endregion Constructors

        #region IRecurSerializable interface

        /// <summary>Writes the origin of the data; derived classes add their parameters under further keys.</summary>
        public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            info.AddValue(prefix + 0.ToString(), Origin);
        }

        public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix = prefix + "_";
            // Data written without an origin keeps the origin of this new object.
            string origin = info.GetValue(prefix + 0.ToString(), typeof(string)) as string;
            if (origin != null) Origin = origin;
        }

        #endregion IRecurSerializable interface

        #region IParameterizedObject interface

        /// <summary>
        /// Public double and double[] properties declared below ObjectParameterized, base classes
        /// first; a property hidden by "new" in a derived class counts once.
        /// </summary>
        private PropertyInfo[] ParameterProperties
        {
            get
            {
                var types = new List<Type>();
                for (Type t = GetType(); t != null && t != typeof(ObjectParameterized); t = t.BaseType) types.Insert(0, t);
                var names = new HashSet<string>();
                var result = new List<PropertyInfo>();
                foreach (Type t in types)
                    foreach (PropertyInfo pi in t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).OrderBy(p => p.MetadataToken))
                        if ((pi.PropertyType == typeof(double) || pi.PropertyType == typeof(double[])) && pi.CanRead &&
                            pi.GetIndexParameters().Length == 0 && names.Add(pi.Name))
                            result.Add(pi);
                return result.ToArray();
            }
        }

        /// <summary>Names of the parameters; the elements of an array parameter are named Name[0], Name[1], ...</summary>
        public string[] ParameterNames
        {
            get
            {
                var names = new List<string>();
                foreach (PropertyInfo pi in ParameterProperties)
                {
                    if (pi.PropertyType == typeof(double)) names.Add(pi.Name);
                    else
                    {
                        double[] values = pi.GetValue(this, null) as double[];
                        for (int i = 0; i < (values == null ? 0 : values.Length); i++) names.Add(pi.Name + "[" + i.ToString() + "]");
                    }
                }
                return names.ToArray();
            }
        }

        /// <summary>Values of the parameters, in the order of <see cref="ParameterNames"/>.</summary>
        public double[] ParameterValues
        {
            get
            {
                var values = new List<double>();
                foreach (PropertyInfo pi in ParameterProperties)
                {
                    object value = pi.GetValue(this, null);
                    if (value is double) values.Add((double)value);
                    else if (value is double[]) values.AddRange((double[])value);
                }
                return values.ToArray();
            }
        }

        private static string ValueText(double value, bool Rounded)
        {
            return value.ToString(Rounded ? "G4" : "R", CultureInfo.InvariantCulture);
        }

        public DataTable ToDataTable() { return ToDataTable(true, true); }

        public DataTable ToDataTable(bool WithNames, bool Rounded)
        {
            DataTable table = new DataTable(GetType().Name);
            if (WithNames) table.Columns.Add("Parameter", typeof(string));
            table.Columns.Add("Value", typeof(string));
            string[] names = ParameterNames;
            double[] values = ParameterValues;
            for (int i = 0; i < values.Length; i++)
            {
                if (WithNames) table.Rows.Add(names[i], ValueText(values[i], Rounded));
                else table.Rows.Add(ValueText(values[i], Rounded));
            }
            return table;
        }

        public string[] ToDoubleUnitString(bool WithNames, bool Rounded)
        {
            string[] names = ParameterNames;
            double[] values = ParameterValues;
            string[] result = new string[values.Length];
            for (int i = 0; i < values.Length; i++) result[i] = (WithNames ? names[i] + " = " : string.Empty) + ValueText(values[i], Rounded);
            return result;
        }

        /// <summary>The parameters of these functions carry no unit, so the unit system leaves their texts unchanged.</summary>
        public string[] ToDoubleUnitString(bool WithNames, bool Rounded, IUnitSystem UnitSystem)
        {
            return ToDoubleUnitString(WithNames, Rounded);
        }

        #endregion IParameterizedObject interface
    }
}
