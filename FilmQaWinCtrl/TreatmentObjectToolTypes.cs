/*
 * Manages the process-wide list of tool types, each wrapped in NamedTypeWithControlObj. Each
 * wrapper validates its control type, records which treatment object types it serves, and creates
 * its control lazily. The list is built lazily from a fixed set of default tools plus the
 * preferred tool of each default treatment object type. The Types setter merges in missing
 * defaults and raises TypesChanged, and the Types_Assign and Types_Append helpers, the Tool
 * Management dialog and static deserialization all go through it. Entries are matched by
 * Type.FullName throughout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;
using Resources;

namespace FilmQaWinCtrl
{
	public static class TreatmentObjectToolTypes
	{
		// Beurteilt, ob ein Werkzeug zugelassen wird abhängig vom Werkzeugtyp.
		public static bool TypeManagementPermission_TreatmentTool = true;

		// Defaultwerkzeuge werden ins Tool Management immer, wenn nicht aufgeführt, aufgenommen.
		public static bool AlwaysIncludeDefault = true;

		// Werkzeuge, die standardmässig, nicht gelöscht werden können.
		private static Type[] DefaultTreatmentToolType = new Type[]
		{
			typeof(TreatmentToolWinCtrl_ImageEditor),
			typeof(TreatmentToolWinCtrl_Calibrator),
			typeof(TreatmentToolWinCtrl_ScannerLinearization),
			typeof(TreatmentToolWinCtrl_ImageComparer),
			typeof(TreatmentToolWinCtrl_ImageFusion),
			typeof(TreatmentToolWinCtrl_FlatnessSymmetry),
			typeof(TreatmentToolWinCtrl_StarShot),
			typeof(TreatmentToolWinCtrl_PicketFence)
		};

		// Defaulttypen, die am Schluss auf alle Fälle da sind.
		private static Type[] DefaultTypes_ = null;
		public static Type[] DefaultTypes
		{
			get 
			{ 
				// The list is built on first access and cached, so changes to
				// TreatmentObjectTypes.DefaultTypes after that point are not picked up.
				if (DefaultTypes_ == null)
				{
					Type[] Types = TreatmentObjectTypes.DefaultTypes;
					ArrayList AL = new ArrayList(DefaultTreatmentToolType);

					Type Type;

					for (int i = 0; i < Types.Length; i++)
					{
						Type = TreatmentToolPreferenceAttribute.GetPreferredTreatmentToolType(Types[i]);
						// A preferred tool that is already in the list, for example the image
						// editor, is not added a second time.
						if (AL.IndexOf(Type) < 0) AL.Add(Type);
					}
					DefaultTypes_ = AL.ToArray(typeof(Type)) as Type[];
				}
				return DefaultTypes_;
			}
		}

		// Die Werkzeuge.
		private static TreatmentObjectToolTypes.NamedTypeWithControlObj[] Types_ = null;
		public static TreatmentObjectToolTypes.NamedTypeWithControlObj[] Types
		{
			get
			{
				// Until a value is assigned, the list is exactly DefaultTypes, with one freshly
				// initialized wrapper per type.
				if (Types_ == null)
				{
					Type[] Types = DefaultTypes;

					Types_ = new TreatmentObjectToolTypes.NamedTypeWithControlObj[Types.Length];
					for (int i = 0; i<Types_.Length; i++) Types_[i] = new NamedTypeWithControlObj(Types[i]);
				}
				return Types_;
			}
			set
			{
				// Null is treated as an empty list, so with AlwaysIncludeDefault set the result
				// holds just the defaults.
				if (value == null) value = new NamedTypeWithControlObj[0];

				if (AlwaysIncludeDefault)
				{
					// Given entries keep their order and objects, and defaults missing by full
					// name are appended after them.
					Types_ = TreatmentObjectToolTypes.Types_Merge(value, TreatmentObjectToolTypes.NamedTypeWithControlObj.FromTypes(DefaultTypes));
				}
				else
				{
					Types_ = value;
				}

				// The sender is the class's Type object because the class is static.
				if (TypesChanged != null) TypesChanged(typeof(TreatmentObjectToolTypes), EventArgs.Empty);
			}
		}

		public static event EventHandler TypesChanged;

		public class NamedTypeWithControlObj: 
		TypeLoaderWinCtrl.NamedType,
		IDisposable
		{
			/// <summary>
			/// Applies the same four checks as Initialize (Control subclass, container client
			/// interface, parameterless constructor of any visibility, TreatmentObjectAttribute)
			/// but returns false where Initialize throws.
			/// </summary>
			public static bool IsValidContainerClientType(Type Type)
			{
				if (!typeof(Control).IsAssignableFrom(Type)) return false;
				if (!typeof(ITreatmentObjectContainerClientWinCtrl).IsAssignableFrom(Type)) return false;

				ConstructorInfo CI = Type.GetConstructor(
					BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
					null, new Type[] {}, null);
				if (CI == null) return false;

				object[] O = Type.GetCustomAttributes(typeof(TreatmentObjectAttribute), false);
				if (O.Length == 0) return false;

				return true;
			}

			public static int IndexOf(Control Control, NamedTypeWithControlObj[] WorkCtrlType)
			{
				if (Control == null) return -1;
				return IndexOf(Control.GetType(), WorkCtrlType);
			}

			/// <summary>
			/// Matches by Type.FullName rather than by reference, so equal types loaded separately are
			/// still found; returns -1 for null or no match.
			/// </summary>
			public static int IndexOf(Type Type, NamedTypeWithControlObj[] WorkCtrlType)
			{
				if (Type == null) return -1;

				string FullName = Type.FullName;

				for (int indx = 0; indx < WorkCtrlType.Length; indx++)
				{
					if (WorkCtrlType[indx].Type.FullName == FullName) return indx;
				}

				return -1;
			}

			/// <summary>
			/// Same full name match as IndexOf, but returns the entry, or null when nothing matches.
			/// </summary>
			public static NamedTypeWithControlObj FromType(Type Type, NamedTypeWithControlObj[] WorkCtrlType)
			{
				string FullName = Type.FullName;

				for (int indx = 0; indx < WorkCtrlType.Length; indx++)
				{
					if (WorkCtrlType[indx].Type.FullName == FullName) return WorkCtrlType[indx];
				}

				return null;
			}

			public static NamedTypeWithControlObj[] FromTypes(params Type[] Types)
			{
				NamedTypeWithControlObj[] AL = new NamedTypeWithControlObj[Types.Length];
				for (int i = 0; i < AL.Length; i++) AL[i] = new NamedTypeWithControlObj(Types[i]);
				return AL;
			}

			public static Icon IconDefault { get { return Resources.Icons.PreDef.Tools3; } }
			
			public NamedTypeWithControlObj()
				: base()
			{ }

			/// <summary>
			/// Initialize throws for a type that fails the validation checks, so every wrapper
			/// built from a Type has passed them.
			/// </summary>
			public NamedTypeWithControlObj(Type type)
				: base(type)
			{
				Initialize(type);
			}

			public NamedTypeWithControlObj(string displayName, Type type)
				: this(type)
			{
				DisplayName = displayName;
			}

			public NamedTypeWithControlObj(string displayName, Type type, Control control)
				: this(displayName, type)
			{
				if (control == null) return;

				// A given control must match the type by full name, so Control never returns an
				// instance of a different tool.
				if (control.GetType().FullName != type.FullName)
				{
					throw new Exception("NamedTypeWithControlObj.ctor: Control has type '" + control.GetType() + "', expected type is '" + type.Name + "' .");
				}

				Control_ = control;
			}

			public NamedTypeWithControlObj(TypeLoaderWinCtrl.NamedType nt)
				: this(nt.DisplayName, nt.Type)
			{ }

			public NamedTypeWithControlObj(TypeLoaderWinCtrl.NamedType nt, Control control)
				: this(nt.DisplayName, nt.Type, control)
			{ }

			private void Initialize(Type Type)
			{
				if (!typeof(Control).IsAssignableFrom(Type))
				{
					throw new Exception("NamedTypeWithControlObj.Initialize: Type '" + Type.Name + "' is not assignable to 'Control'.");
				}

				if (!typeof(ITreatmentObjectContainerClientWinCtrl).IsAssignableFrom(Type))
				{
					throw new Exception("NamedTypeWithControlObj.Initialize: Type '" + Type.Name + "' does not implement interface 'ITreatmentObjectContainerClientWinCtrl'.");
				}

				ConstructorInfo CI = Type.GetConstructor(
					BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
					null, new Type[] {}, null);
				if (CI == null)
				{
					throw new Exception("NamedTypeWithControlObj.Initialize: Type '" + Type.Name + "' does not have a paramterless standard constructor.");
				}

				object[] O = Type.GetCustomAttributes(typeof(TreatmentObjectAttribute), false);
				if (O.Length == 0)
				{
					throw new Exception("NamedTypeWithControlObj.Initialize: Type '" + Type.Name + "' does not have the TreatmentObjectAttribute assigned.");
				}

				// The TreatmentObjectTypes lists of all TreatmentObjectAttributes on the type are
				// joined into one array, which IsApplicableTo later reads.
				ArrayList AL = new ArrayList();
				for (int i = 0; i <O.Length; i++)
				{
					AL.AddRange(~(O[i] as TreatmentObjectAttribute).TreatmentObjectTypes);
				}
				TreatmentObjectTypes_ = AL.ToArray(typeof(Type)) as Type[];

				// The icon comes from a field named Icon found by reflection. When that field is
				// missing or holds no Icon, IconDefault is used.
				FieldInfo FI = Type.GetField("Icon", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
				if (FI != null) Icon_ = FI.GetValue(null) as Icon;
				if (Icon_ == null) Icon_ = IconDefault;
			}
			
			public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
			{
				prefix += "_";

				base.GetObjectData(prefix + 0.ToString(), info, context);
				// The flag at prefix_1 tells SetObjectData whether prefix_2 holds control state.
				// It is true for a live serializable control or for pending bytes not yet applied.
				info.AddValue(prefix + 1.ToString(), 
					(ControlCreated && (Control_ is IRecurSerializable)) || (Control_SerializedBytes.LengthSafe() > 0)
				);

				// A live control is serialized fresh. Otherwise any bytes still waiting from an
				// earlier load are written back unchanged, so state survives even if the control
				// was never created.
				if (ControlCreated && (Control_ is IRecurSerializable))
				{
					byte[] MemBytes = RecurSerializable.SerializeFlatToMem((Control_ as IRecurSerializable).GetObjectData);
					info.AddValue(prefix + 2.ToString(), MemBytes);
				}
				else if (Control_SerializedBytes.LengthSafe() > 0) info.AddValue(prefix + 2.ToString(), Control_SerializedBytes);
			}

			public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
			{
				prefix += "_";

				base.SetObjectData(prefix + 0.ToString(), info, context);
				// Initialize runs again after the base restores Type, so TreatmentObjectTypes and
				// the icon match the restored type.
				Initialize(Type);

				bool Hasdata = info.GetBoolean(prefix + 1.ToString());

				if (Hasdata)
				{
					byte[] Data = info.GetValue(prefix + 2.ToString(), typeof(byte[])) as byte[];

					if (Data.LengthSafe() > 0)
					{
						// If the control already exists, the state is applied at once and errors
						// are ignored. Otherwise the bytes are kept until the Control getter
						// creates the control.
						if (ControlCreated)
						{
							try
							{
								RecurSerializable.DeserializeFlatFromMem(Data, (Control as IRecurSerializable).SetObjectData);
							}
							catch
							{ }
						}
						else Control_SerializedBytes = Data;
					}
				}
			}

			public override object Clone()
			{
				// `this` binds to the NamedType overload, which copies only the display name and
				// type. The clone therefore gets no control and no pending bytes, and it creates
				// its own control when first asked.
				return new TreatmentObjectToolTypes.NamedTypeWithControlObj(this);
			}

			public void Dispose()
			{
				// Both the control and the stored icon are disposed, so a wrapper should not be
				// used after this call.
				if (Control_ != null) Control_.Dispose();
				if (Icon_ != null) Icon_.Dispose();

				Control_ = null;
				Icon_ = null;
				Control_SerializedBytes = null;
			}

			private Type[] TreatmentObjectTypes_;
			public Type[] TreatmentObjectTypes
			{
				get 
				{
					return TreatmentObjectTypes_;
				}
			}

			private Control Control_;
			private byte[] Control_SerializedBytes;
			public Control Control
			{
				get
				{
					// The control is created on first access from the parameterless constructor
					// that Initialize checked for.
					if (Control_ == null)
					{
						ExceptionCollector EC = new ExceptionCollector();
						Control_ = Type.New(EC) as Control;

						if (Control_ == null)
						{
							string Text = GetType().Name + ".get_Control: Type '" + Type.Name + "' did not instantiate a 'Control' assignable object.";
							// The first exception collected during construction, if any, is kept
							// as the inner exception.
							Exception E = EC.Exceptions.Length > 0 ? EC.Exceptions[0] : null;

							if (E != null) throw new Exception(Text, E);
							throw new Exception(Text);
						}

						// A BaseControl that already has a window handle after construction has
						// that handle destroyed.
						if((Control_ is BaseControl) && Control_.Created)
						{
							(Control_ as BaseControl).DestroyHandle();
						}

						// Pending serialized state is applied only once. The bytes are cleared
						// even if deserialization fails, and such errors are ignored.
						if ((Control_ is IRecurSerializable) && Control_SerializedBytes.LengthSafe() > 0)
						{
							try
							{
								RecurSerializable.DeserializeFlatFromMem(Control_SerializedBytes, (Control_ as IRecurSerializable).SetObjectData);
							}
							catch
							{ }

							Control_SerializedBytes = null;
						}
					}
					return Control_;
				}
			}

			private Icon Icon_ = null;
			public Icon Icon
			{
				// Callers get the result of CloneSmart, not the stored icon itself.
				get { return Icon_.CloneSmart(); }
				set { Icon_ = value; }
			}

			public bool ControlCreated
			{
				get { return Control_ != null; }
			}

			public bool IsApplicableTo(Type TreatmentObjectType)
			{
				// Exclude
				Type TreatmentToolType = Type;
				// Exclusion wins: if the treatment object type excludes this tool type or any
				// subtype of it, the result is false whatever the tool declares.
				if (TreatmentToolExcludeAttribute.GetExcludedTreatmentToolTypes(TreatmentObjectType)
					.IndexOfFirst(tx => TreatmentToolType.IsAssignableFrom(tx))
					>= 0) return false;

				// Include
				if (TreatmentObjectTypes != null)
				{
					for (int indx = 0; indx < TreatmentObjectTypes.Length; indx++)
					{
						if (TreatmentObjectTypes[indx] != null)
						{
							// Include matching uses assignability, so a tool declared for a base
							// treatment object type also applies to its subclasses.
							if(TreatmentObjectTypes[indx].IsAssignableFrom(TreatmentObjectType)) return true;
						}
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Entries of T2 whose full name is missing from T1 are appended after T1, for example T1
		/// {A,B} and T2 {B,C} give {A,B,C}. When nothing is missing, the same T1 array is returned.
		/// </summary>
		public static TreatmentObjectToolTypes.NamedTypeWithControlObj[] Types_Merge(TreatmentObjectToolTypes.NamedTypeWithControlObj[] T1, TreatmentObjectToolTypes.NamedTypeWithControlObj[] T2)
		{
			ArrayList AL = new ArrayList();

			// Die T2-Elemente rausholen, welche nicht in T1 sind.
			for (int i = 0; i < T2.Length; i++)
			{
				if (T1.First(ntx => ntx.Type.FullName == T2[i].Type.FullName) == null) AL.Add(T2[i]);
			}
			
			// Allfällige gefundenen hinter T1 anhängen.
			if (AL.Count > 0)
			{
				AL.InsertRange(0, T1);
				return AL.ToArray(typeof(NamedTypeWithControlObj)) as NamedTypeWithControlObj[];
			}
			else return T1;
		}

		public static void Types_Assign(params TypeLoaderWinCtrl.NamedType[] Types)
		{
			NamedTypeWithControlObj[] Types_ = new NamedTypeWithControlObj[Types.Length];
			for (int i = 0; i < Types.Length; i++)
			{
				// Entries that are already wrappers are reused together with their controls, and
				// plain NamedTypes are wrapped afresh.
				if (Types[i] is NamedTypeWithControlObj) Types_[i] = Types[i] as NamedTypeWithControlObj;
				else Types_[i] = new NamedTypeWithControlObj(Types[i]);
			}
			// Assigning through the setter means the defaults are merged in and TypesChanged
			// fires.
			TreatmentObjectToolTypes.Types = Types_;
		}

		public static void Types_Assign(params Type[] Types)
		{
			NamedTypeWithControlObj[] Types_ = new NamedTypeWithControlObj[Types.Length];
			for (int i = 0; i < Types.Length; i++)
			{
				Types_[i] = new NamedTypeWithControlObj(Types[i]);
			}
			TreatmentObjectToolTypes.Types = Types_;
		}

		public static void Types_Append(params Type[] Types)
		{
			NamedTypeWithControlObj[] Types0 = TreatmentObjectToolTypes.Types;
			ArrayList AL = new ArrayList();

			for (int i = 0; i < Types.Length; i++)
			{
				// Only types whose full name is not listed yet are added. When nothing is new,
				// Types is not assigned and no event fires.
				NamedTypeWithControlObj[] Find = Types0.Filter(ntwco => ntwco.Type.FullName == Types[i].FullName);
				if(Find.Length == 0) AL.Add(new NamedTypeWithControlObj(Types[i]));
			}

			if (AL.Count > 0)
			{
				AL.InsertRange(0, Types0);
				TreatmentObjectToolTypes.Types = AL.ToArray(typeof(NamedTypeWithControlObj)) as NamedTypeWithControlObj[];
			}
		}

		private static TypeLoaderDialog TypeDialog_ = null;
		public static TypeLoaderDialog TypeDialog
		{
			get 
			{
				// The dialog is created once and reused. The title and type filter are reset on
				// every access.
				if (TypeDialog_ == null)
				{
					TypeDialog_ = new TypeLoaderDialog();
					TypeDialog_.Icon = Resources.Icons.PreDef.Tools1;
				}

				TypeDialog_.Text = "Tool Management";
				TypeDialog_.TypeLoaderWinCtrl.TypeAcceptor = (Type tx) =>
				{
					if(!typeof(ITreatmentObjectContainerClientWinCtrl).IsAssignableFrom(tx)) return false;
					// Interfaces and the base container client class are rejected, so only
					// concrete client types can be picked.
					if (tx.IsInterface || (tx == typeof(BaseControlTreatmentObjectContainerClient))) return false;

					return true;
				};

				return TypeDialog_;
			} 
		}

		public static void TypeDialogEdit(Control Parent)
		{
			TypeLoaderDialog A = TypeDialog;
			A.TypeLoaderWinCtrl.Types = Types;
			A.CopyFrom(Parent);
			FormCollection FC = Application.OpenForms;
			// The dialog is centered on the first open form, if there is one.
			if (FC.Count > 0) A.CenterToForm(FC[0]);
		
			if (A.ShowDialog() == DialogResult.OK)
			{
				Parent.Refresh();

				TypeLoaderWinCtrl.NamedType[] A1 = A.TypeLoaderWinCtrl.Types;
				NamedTypeWithControlObj[] A2 = new NamedTypeWithControlObj[A1.Length];
				for (int indx = 0; indx < A1.Length; indx++)
				{
					// Wrappers the dialog returns keep their existing controls. Only plain
					// NamedTypes get a new wrapper.
					if (A1[indx] is NamedTypeWithControlObj) A2[indx] = A1[indx] as NamedTypeWithControlObj;
					else A2[indx] = new NamedTypeWithControlObj(A1[indx]);
				}
				Types = A2;

				if (Parent is IProgressReporter) (Parent as IProgressReporter).ProgressStatusRequest(TreatmentObjectTypes.Types.Length + " treatment object types assigned.");
			}
		}

		public static void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			prefix += "_";

			// Keys are prefix_1 for the tool list, prefix_2 for whether no dialog exists yet, and
			// prefix_10 and prefix_11 for the dialog state and size.
			info.AddValue(prefix + 1, Types);
			bool TypeDialogIsNothing = TypeDialog_ == null;
			info.AddValue(prefix + 2, TypeDialogIsNothing);

			if (!TypeDialogIsNothing)
			{
				TypeDialog_.TypeLoaderWinCtrl.GetObjectData(prefix + 10, info, context);
				RecurSerializableDrawing.AddSize(info, prefix + 11, TypeDialog_.Size);
			}
		}

		public static void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			prefix += "_";

			// Assigning through the setter merges in defaults and raises TypesChanged, just as a
			// normal assignment does.
			Types = info.GetValue(prefix + 1, typeof(NamedTypeWithControlObj[])) as NamedTypeWithControlObj[];
			bool TypeDialogIsNothing = info.GetBoolean(prefix + 2);

			if (!TypeDialogIsNothing)
			{
				// The dialog is created here only when it existed at save time, so a load does not
				// create an unused dialog.
				TypeLoaderDialog A = TypeDialog;
				A.TypeLoaderWinCtrl.SetObjectData(prefix + 10, info, context);
				A.Size = RecurSerializableDrawing.GetSize(info, prefix + 11);
			}
		}

		public static void Dispose()
		{
			if (Types_ != null)
			{
				Control Control;
				// Only controls that were already created are disposed. Testing ControlCreated
				// first keeps the Control getter from creating one just to dispose it.
				for (int i = 0; i < Types_.Length; i++)
				{
					if (Types_[i].ControlCreated)
					{
						Control = Types_[i].Control;
						if (Control != null) Control.Dispose();
					}
				}
				// Clearing the cache means the next read of Types rebuilds the list from the
				// defaults.
				Types_ = null;
			}
		}

		public delegate void NamedTypeWithControlObjEventHandler(object sender, NamedTypeWithControlObjEventArgs args);

		public class NamedTypeWithControlObjEventArgs : EventArgs
		{
			public bool ChangeTool;

			public string Name;

			public NamedTypeWithControlObj TreatmentObjectToolType;

			public Control TargetControl;
		}
	}
}
