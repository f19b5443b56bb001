/*
 * Keeps one shared list of the treatment object types offered to users. The list is built lazily
 * from a fixed default set and replaced only through the Types setter, which drops types marked
 * with the exclude attribute, can merge the defaults back in, and raises TypesChanged.
 * Types_Assign, Types_Append, the dialog edit and SetObjectData all write through that setter, so
 * each change gets the same filtering and notification. A single type-management dialog is created
 * on demand for editing the list, and its state is saved and restored next to the list under
 * prefixed keys.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;
using TypeLoaderWinCtrl = BasicsWinCtrl.TypeLoaderWinCtrl;
using Resources;

namespace FilmQaWinCtrl
{
	/// <summary>
    /// Class for immediate access to help objects
    /// </summary>
    public static class TreatmentObjectTypes
    {
        public static Boolean TypeManagementPermission_TreatmentObject = true;
        /// <summary>
        /// When true, the Types setter appends every default type whose full name is missing from
        /// the assigned list, so the defaults cannot be removed.
        /// </summary>
        public static Boolean AlwaysIncludeDefault = true;

        public static Type[] DefaultTypes
        {
            get
            {
                // A new array is built on each get, so changing the returned array leaves the
                // default list untouched.
                return new Type[]
                {
					typeof(TreatmentObject_FilmCalibrationFromBitmapNoBackground),
					typeof(TreatmentObject_FilmCalibrationToDose),
					typeof(TreatmentObject_ImageOnlyMultipleBitmap),
					typeof(TreatmentObject_DoseFromFilm02),
					typeof(TreatmentObject_DoseToPlanComparison),
                    typeof(TreatmentObject_StarShotMultipleBitmap),
					typeof(TreatmentObject_PicketFence),
					typeof(TreatmentObject_PicketFenceDoseMap),
					typeof(TreatmentObject_FlatnessSymmetryMultipleBitmap),
					typeof(TreatmentObject_FlatnessSymmetry),
				};
            }
        }

		// Conversions for legacy type names
		static TreatmentObjectTypes()
		{
			// Maps the assigned names of the two older dose-from-film types to
			// TreatmentObject_DoseFromFilm02, so binary data that names them loads as the current
			// type.
			RecurSerializable_BinaryFormatter.TypeConversionTable_Add(typeof(TreatmentObject_DoseFromFilm).AssemblyQualifiedName, typeof(TreatmentObject_DoseFromFilm02).AssemblyQualifiedName);
			RecurSerializable_BinaryFormatter.TypeConversionTable_Add(typeof(TreatmentObject_DoseFromFilm01).AssemblyQualifiedName, typeof(TreatmentObject_DoseFromFilm02).AssemblyQualifiedName);
		}

		private static TypeLoaderWinCtrl.NamedType[] Types_ = null;
        public static TypeLoaderWinCtrl.NamedType[] Types
        {
            get
            {
                // The defaults are wrapped in NamedType in their listed order only when nothing
                // has been assigned yet.
                if (Types_ == null)
                {
                    Type[] NewTypes = DefaultTypes;
                    Types_ = new TypeLoaderWinCtrl.NamedType[NewTypes.Length];
                    for (Int32 i1 = 0; i1 < Types_.Length; i1++)
                        Types_[i1] = new TypeLoaderWinCtrl.NamedType(NewTypes[i1]);
                }
                return Types_;
            }
            set
            {
                // A null list is treated as empty, so with AlwaysIncludeDefault set the result is
                // exactly the defaults.
                if (value == null)
                    value = new TypeLoaderWinCtrl.NamedType[0];
                value = value.Filter((TypeLoaderWinCtrl.NamedType ntx) => !(ntx.Type.AttributeAssigned<TreatmentObjectExcludeAttribute>()));
                if (AlwaysIncludeDefault)
                    Types_ = Types_Merge(value, TypeLoaderWinCtrl.NamedType.FromTypes(TreatmentObjectTypes.DefaultTypes));
                else
                    Types_ = value;

                // The event is raised on every set, even if the contents are unchanged. The sender
                // is the class's Type object because the class is static.
                if (TypesChanged != null)
                    TypesChanged(typeof(TreatmentObjectTypes), EventArgs.Empty);
            }
        }
        public static event EventHandler TypesChanged;

        public static void Types_Assign(params Type[] Types)
        {
            TreatmentObjectTypes.Types = TypeLoaderWinCtrl.NamedType.FromTypes(Types);
        }

        public static void Types_Append(params Type[] Types)
        {
            TypeLoaderWinCtrl.NamedType[] Ntx = TreatmentObjectTypes.Types;
            List<TypeLoaderWinCtrl.NamedType> NewTypes = new List<TypeLoaderWinCtrl.NamedType>();
            Boolean FlNameMatch;
            for (Int32 i1 = 0; i1 < Types.Length; i1++)
            {
                // Existing entries are matched by FullName, but duplicates within the new batch
                // are matched by Type identity. For example, appending [A, B, B] when A is already
                // listed adds B once.
                FlNameMatch = Ntx.First((TypeLoaderWinCtrl.NamedType ntx) => ntx.Type.FullName == Types[i1].FullName) != null;
                if (!FlNameMatch)
                {
                    if (NewTypes.Find((TypeLoaderWinCtrl.NamedType ntx) => ntx.Type == Types[i1]) == null)
                        NewTypes.Add(new TypeLoaderWinCtrl.NamedType(Types[i1]));
                }
            }
            if (NewTypes.Count > 0)
            {
                // Existing entries stay first and new ones follow. The setter runs only if
                // something was added, so an append with nothing new raises no event.
                NewTypes.InsertRange(0, Ntx);
                TreatmentObjectTypes.Types = NewTypes.ToArray();
            }
        }

        /// <summary>
        /// Appends each T2 entry whose FullName is absent from T1 after all of T1, and returns T1
        /// itself when nothing is added. For example, T1 = [X, Y] and T2 = [Y, Z] gives [X, Y, Z].
        /// Duplicates inside T2 are not removed.
        /// </summary>
        public static TypeLoaderWinCtrl.NamedType[] Types_Merge(TypeLoaderWinCtrl.NamedType[] T1, TypeLoaderWinCtrl.NamedType[] T2)
        {
            /* Returning merged array of two arrays - elements of first will appear first in result */
            System.Collections.ArrayList List = new System.Collections.ArrayList();
            for (Int32 i1 = 0; i1 < T2.Length; i1++)
            {
                if (T1.First((TypeLoaderWinCtrl.NamedType ntx) => ntx.Type.FullName == T2[i1].Type.FullName) == null)
                    List.Add(T2[i1]);
            }
            if (List.Count > 0)
            {
                /* Items to be added (to the front) */
                List.InsertRange(0, T1);
                return List.ToArray(typeof(TypeLoaderWinCtrl.NamedType)) as TypeLoaderWinCtrl.NamedType[];
            }
            else
            {
                /* Nothing to be added */
                return T1;
            }
        }

        public enum SortingModes
        {
            /// <summary>
            /// With None at -1, the remaining values are 0, 1 and 2.
            /// </summary>
            None = -1,
            TypeManagementOrder,
            Name,
            TimeCreated,
        }

        private static TypeLoaderDialog TypeDialog_ = null;
        public static TypeLoaderDialog TypeDialog
        {
            get
            {
                if (TypeDialog_ == null)
                {
					TypeDialog_ = new TypeLoaderDialog();
                    TypeDialog_.Icon = Resources.Icons.PreDef.DocSettings;
                }
                // The title and acceptor are set again on every get, not only when the dialog is
                // created.
                TypeDialog_.Text = "Treatment Object Type Management";
                TypeDialog_.TypeLoaderWinCtrl.TypeAcceptor = new TypeAcceptor((Type tx) =>
                {
                    /* Only accept TreatmentObject's */
                    if (!typeof(ITreatmentObject).IsAssignableFrom(tx))
                        return false;
                    // Interfaces, the base TreatmentObject and TreatmentObjectDataTableArrayRef
                    // are rejected even though they pass the ITreatmentObject check.
                    if (tx.IsInterface || tx == typeof(TreatmentObject) || (tx == typeof(TreatmentObjectDataTableArrayRef)))
                        return false;
                    return true;
                });
                return TypeDialog_;
            }
        }

        public static void TypeDialogEdit(Control Parent)
        {
            TypeLoaderDialog F1 = TypeDialog;
            F1.TypeLoaderWinCtrl.Types = TreatmentObjectTypes.Types.Filter(ntx => !ntx.Type.AttributeAssigned<TreatmentObjectExcludeAttribute>());
            F1.CopyFrom(Parent);
            // The dialog is centred on the first open form, if there is one.
            FormCollection OF = Application.OpenForms;
            if (OF.Count > 0)
            {
                Form MainForeground = OF[0];
                F1.CenterToForm(MainForeground);
            }
            // Only OK writes the edited list back, and it goes through the setter, so the defaults
            // may be merged in again. The reported count is taken after that merge.
            if (F1.ShowDialog() == DialogResult.OK)
            {
                if (Parent != null)
                    Parent.Refresh();
                TreatmentObjectTypes.Types = F1.TypeLoaderWinCtrl.Types;
                if (Parent is IProgressReporter)
                    (Parent as IProgressReporter).ProgressStatusRequest(TreatmentObjectTypes.Types.Length.ToString() + " treatment object types assigned.");
            }
        }

        public static void GetObjectData(String prefix, ISerializationInfo info, IStreamingContext context)
        {
            // Keys are the prefix plus "_1", "_2", "_10" and "_11". For example, the prefix "TO"
            // gives "TO_1".
            prefix += "_";
            Boolean FlNullTypeDialog = TypeDialog_ == null;
            // Reading Types here builds the defaults if no list was ever assigned.
            info.AddValue(prefix + 1.ToString(), TreatmentObjectTypes.Types);
            // Written as true when the dialog was never created, and in that case no dialog data
            // follows.
            info.AddValue(prefix + 2.ToString(), FlNullTypeDialog);
            if (!FlNullTypeDialog)
            {
                TypeDialog_.TypeLoaderWinCtrl.GetObjectData(prefix + 10.ToString(), info, context);
                info.AddSize(prefix + 11.ToString(), TypeDialog_.Size);
            }
        }

        public static void SetObjectData(String prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            // The restored list passes through the setter, so exclusion filtering and default
            // merging apply again and TypesChanged fires.
            TreatmentObjectTypes.Types = info.GetValue(prefix + 1.ToString(), typeof(TypeLoaderWinCtrl.NamedType[])) as TypeLoaderWinCtrl.NamedType[];
            Boolean FlNullTypeDialog = info.GetBoolean(prefix + 2.ToString());
            if (!FlNullTypeDialog)
            {
                // Reading TypeDialog creates the dialog if needed before its saved state and size
                // are applied.
                TypeLoaderDialog F1 = TypeDialog;
                F1.TypeLoaderWinCtrl.SetObjectData(prefix + 10.ToString(), info, context);
                F1.Size = info.GetSize(prefix + 11.ToString());
            }
        }
    }
}
