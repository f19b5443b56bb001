using System;
using System.Windows.Forms;
using System.Data.Linq;

using Basics;
using BasicsWinCtrl;
using System.Diagnostics.CodeAnalysis;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Exclude of <see cref="TreatmentObject"/> to be handled by a given <see cref="Type"/>
    /// </summary>
    [SuppressMessage("Design", "CA1019:Define accessors for attribute arguments", Justification = "<Pending>")]
    [AttributeUsage(AttributeTargets.Class)]
    public class TreatmentToolExcludeAttribute : System.Attribute
    {
        #region ExcludedTreatmentToolType
        private Type[] ExcludedTreatmentToolTypes_;
        /// <summary>
        /// Attribute search method, returns <see cref="Type"/> of <see cref="ExcludedTreatmentToolTypes"/>
        /// </summary>
        /// <param name="TreatmentObjectType"></param>
        /// <returns></returns>
        public static Type[] GetExcludedTreatmentToolTypes(Type TreatmentObjectType)
        {
            // find attrributes
            if (!typeof(ITreatmentObject).IsAssignableFrom(TreatmentObjectType))
                throw new Exception("TreatmentToolExcludeAttribute.ctor: Source type '" + TreatmentObjectType.Name + "' is not assignable to '" + typeof(ITreatmentObject).Name + "'");
            // The inherit flag is true, so an exclusion placed on a base class also applies to
            // derived treatment objects.
            var attribs = TreatmentObjectType.GetCustomAttributes(typeof(TreatmentToolExcludeAttribute),true);
            // A type without the attribute gets an empty array, never null.
            if (attribs.Length == 0)
                return new Type[] { };
            // Only the first attribute found is used; AttributeUsage allows a single instance on
            // each class.
            return (attribs[0] as TreatmentToolExcludeAttribute).ExcludedTreatmentToolTypes;
        }
        /// <summary>
        /// <see cref="ExcludedTreatmentToolTypes"/>
        /// </summary>
        /// <param name="ExcludedTreatmentToolType"></param>
        public TreatmentToolExcludeAttribute(params Type[] ExcludedTreatmentToolType)
        {
            // check assignability
            {
                var TargetType = typeof(ITreatmentObjectContainerClientWinCtrl);
                int ix;
                // Every type passed in must implement ITreatmentObjectContainerClientWinCtrl; the
                // first type that does not causes the exception to name it.
                if ((ix = ExcludedTreatmentToolType.IndexOfFirst(tx => !TargetType.IsAssignableFrom(tx))) >= 0)
                    throw new Exception("TreatmentToolExcludeAttribute.ctor: Type '" + ExcludedTreatmentToolType[ix].Name + "' is not assignable to '" + TargetType.Name + "'.");
            }
            // The array is kept as passed, so an attribute with no arguments excludes nothing.
            ExcludedTreatmentToolTypes_ = ExcludedTreatmentToolType;
        }
        /// <summary>
        /// Types of <see cref="ITreatmentObjectContainerClientWinCtrl"/> this <see cref="ITreatmentObject"/> is going to be handles
        /// </summary>
        public Type[] ExcludedTreatmentToolTypes { get { return ExcludedTreatmentToolTypes_; } }
        #endregion ExcludedTreatmentToolType
    }
    /// <summary>
    /// Ignores this <see cref="TreatmentObject"/> when identifying selected images to be processed.
    /// </summary>
    [SuppressMessage("Design", "CA1019:Define accessors for attribute arguments", Justification = "<Pending>")]
    [AttributeUsage(AttributeTargets.Class)]
    public class TreatmentToolImageSelectionIgnoredAttribute : System.Attribute
    {
        /// <summary>
        /// <see cref="TreatmentToolImageSelectionIgnoredAttribute"/>
        /// </summary>
        public TreatmentToolImageSelectionIgnoredAttribute() { }
    }
}
