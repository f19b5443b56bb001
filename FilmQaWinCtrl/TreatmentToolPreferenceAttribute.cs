using System;
using System.Windows.Forms;
using System.Data.Linq;

using Basics;
using BasicsWinCtrl;
using System.Diagnostics.CodeAnalysis;

namespace FilmQaWinCtrl
{
    /// <summary>
    /// Defines the profered <see cref="ITreatmentObjectContainerClientWinCtrl"/> handling a <see cref="ITreatmentObject"/> 
    /// or <see cref="TreatmentObjectContainer{T}"/> if it implements <see cref="ITreatmentObject"/>.
    /// </summary>
    [SuppressMessage("Design", "CA1019:Define accessors for attribute arguments", Justification = "<Pending>")]
    [AttributeUsage(AttributeTargets.Class)]
    public class TreatmentToolPreferenceAttribute : System.Attribute
    {
        #region PreferedTreatmentTool
        private Type PreferredTreatmentToolType_;
        /// <summary>
        /// Attribute search method, returns associated <see cref="ITreatmentObjectContainerClientWinCtrl"/> or <see langword="null"/> if unassigned
        /// </summary>
        /// <param name="TreatmentObjectType"></param>
        /// <returns></returns>
        public static Type GetPreferredTreatmentToolType(Type TreatmentObjectType)
        {
            // find attrributes
            if (!typeof(ITreatmentObject).IsAssignableFrom(TreatmentObjectType))
                throw new Exception("Source type '" + TreatmentObjectType.Name + "' is not assignable to '" + typeof(ITreatmentObject).Name + "'");
            // The inherit flag is true, so a preference placed on a base class applies to derived
            // types unless they declare their own.
            var attribs = TreatmentObjectType.GetCustomAttributes(typeof(TreatmentToolPreferenceAttribute),true);
            // Null means no preferred tool has been set; callers must handle this case.
            if (attribs.Length == 0)
                return null;
            return (attribs[0] as TreatmentToolPreferenceAttribute).PreferredTreatmentToolType;
        }
        /// <summary>
        /// <see cref="PreferredTreatmentToolType"/>
        /// </summary>
        /// <param name="PreferredTreatmentToolType"></param>
        public TreatmentToolPreferenceAttribute(Type PreferredTreatmentToolType)
        {
            // check assignability
            Type TargetType = typeof(ITreatmentObjectContainerClientWinCtrl);
            // Only types implementing ITreatmentObjectContainerClientWinCtrl are accepted, so an
            // invalid type fails as soon as the attribute is read through reflection.
            if (!TargetType.IsAssignableFrom(PreferredTreatmentToolType))
                throw new Exception("TreatmentToolPreferenceAttribute.ctor: Type '" + PreferredTreatmentToolType.Name + "' is not assignable to '" + TargetType.Name + "'.");
            PreferredTreatmentToolType_ = PreferredTreatmentToolType;
        }
        /// <summary>
        /// Type of (prefered) <see cref="ITreatmentObjectContainerClientWinCtrl"/> to manage a given <see cref="ITreatmentObject"/>
        /// </summary>
        public Type PreferredTreatmentToolType { get { return PreferredTreatmentToolType_; } }
        #endregion PreferedTreatmentTool
    }
}
