/*
 * Keeps the application-wide registry of dose plan reader types and the dialogs used to manage
 * them and to open plan files. The Types list holds one named entry per reader type, each carrying
 * a reader instance, and every change to it goes through the Types setter, which filters out
 * invalid types, merges in the defaults and raises TypesChanged. The ReadFromFile overloads pick a
 * reader type and a file, add any missing type to the list, read the file through whichever reader
 * interface the instance implements and record the file in a history of up to 24 entries. When one
 * file holds several plans, a selector dialog lets the user pick one plan or a 3D cut plane.
 * GetObjectData and SetObjectData save and restore the list, the management dialog state and the
 * history under keys built from a prefix.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

using Basics;
using BasicsWinCtrl;
using Resources;

using System.Drawing;
using System.Windows.Forms;

using System.Reflection;
using System.Runtime.InteropServices;
using System.ComponentModel;


using System.IO;

namespace FilmQaWinCtrl
{
  public static class DosePlanReaderTypes
  {
    /// <summary>
    /// The setter accepts null or any type assignable to IDicom and throws for anything else.
    /// Assigning a type does not reset an accessor that was already created.
    /// </summary>
    public static System.Type DicomType
    {
      // Type of dicom accessor class.  Derived from IDicom.
      get
      {
        return DicomType_;
      }
      set
      {
        if (typeof(IDicom).IsAssignableFrom(value) || value == null)
          DicomType_ = value;
        else
        {
          string s = value == null ? "null" : value.Name;
          throw new System.Exception("DosePlanReaderTypes.set_DicomType: Type '" + s + "' is not assignable to IDicom.");
        }
      }
    }

    /// <summary>
    /// Created lazily on first read through New() on DicomType and cast to IDicom. If the cast
    /// yields null, nothing is cached, so the next read tries again. Throws when DicomType is still
    /// null, for example when the static constructor found no DICOM library.
    /// </summary>
    public static IDicom DicomAccessor
    {
      // Dicom accessor.  Uses assigned DicomType.  Created as necessary.
      get
      {
        if (DicomAccessor_ == null)
        {
          if (DicomType == null)
            throw new System.Exception("DosePlanReaderTypes.DicomAccessor.set: DicomType not assigned.");
          DicomAccessor_ = DicomType.New() as IDicom;
        }
        return DicomAccessor_;
      }
    }

    private static System.Type DicomType_ = null;
    private static IDicom DicomAccessor_;

    /// <summary>
    /// Looks for the DICOM library next to the entry assembly and, if it exists, loads it and picks
    /// the exported type with the expected full name. The type is assigned through the DicomType
    /// setter, so it must implement IDicom. Any failure (no entry assembly, load error, no matching
    /// type) is swallowed and leaves DicomType null.
    /// </summary>
    static DosePlanReaderTypes()
    {
      // Initialize ...

      try
      {
        DicomType_ = null;
        string DicomDeviceDllFileName = Path.Combine(Path.GetDirectoryName(new System.Uri(Assembly.GetEntryAssembly().CodeBase).AbsoluteOrFilePath()), "TorteRenOpenDicom.dll");
        if (File.Exists(DicomDeviceDllFileName))
        {
          Assembly DicomDeviceAssembly = Assembly.LoadFile(DicomDeviceDllFileName);
          if (DicomDeviceAssembly != null)
            DicomType = DicomDeviceAssembly.GetExportedTypes().First(t => t.FullName == "BasicsWinCtrl.DicomOpenDicom");
        }
      }
      catch
      {
      }
    }


    // Type management methods - start

    public static bool TypeManagementPermission_DosePlanReader = true;

    /// <summary>
    /// When true, the Types setter always adds back every default reader type that the assigned
    /// list lacks.
    /// </summary>
    public static bool AlwaysIncludeDefault = true;

    /// <summary>
    /// Built-in reader types used to seed Types on first access and to refill it when
    /// AlwaysIncludeDefault is set.
    /// </summary>
    private static System.Type[] DefaultTypes_ =
      new System.Type[]
    {
        typeof(DosePlanReaderBrainLab),
        typeof(DosePlanReaderPinnacle),
        typeof(DosePlanReaderMemorialSloanKettering),
        typeof(DosePlanReaderSunNuclearAscii),
        typeof(DosePlanReaderTomotherapy),
        typeof(DosePlanReaderXioAscii)
    };
    public static System.Type[] DefaultTypes
    {
      get
      {
        return DefaultTypes_;
      }
    }

    /// <summary>
    /// True when the type implements at least one of the four reader interfaces that ReadFromFile
    /// can call. Interfaces themselves also pass this test; only the type dialog's acceptor rejects
    /// them.
    /// </summary>
    public static bool IsValidDosePlanReaderType(System.Type Type)
    {
      return
        typeof(IDosePlanFloatReader).IsAssignableFrom(Type) ||
        typeof(IDosePlanFloatReaderFile).IsAssignableFrom(Type) ||
        typeof(IDosePlanReader).IsAssignableFrom(Type) ||
        typeof(IDosePlanReaderFile).IsAssignableFrom(Type);
    }

    private static TypeLoaderWinCtrl.NamedTypeWithObj[] Types_ = null;
    /// <summary>
    /// The getter builds the default list on first use without raising TypesChanged. The setter
    /// turns null into an empty array, drops entries whose type fails IsValidDosePlanReaderType,
    /// appends any missing defaults when AlwaysIncludeDefault is set, and then raises TypesChanged
    /// with typeof(DosePlanReaderTypes) as sender.
    /// </summary>
    public static TypeLoaderWinCtrl.NamedTypeWithObj[] Types
    {
      get
      {
        if (Types_ == null)
        {
          System.Type[] Types = DefaultTypes;
          Types_ = new TypeLoaderWinCtrl.NamedTypeWithObj[Types.Length];
          for (int i = 0; i < Types_.Length; i++)
            Types_[i] = new TypeLoaderWinCtrl.NamedTypeWithObj(Types[i]);
        }

        return Types_;
      }
      set
      {
        // Remove invalid dose reader types ...

        if (value == null)
          value = new TypeLoaderWinCtrl.NamedTypeWithObj[0];

        value = value.Filter(ntwx => IsValidDosePlanReaderType(ntwx.Type));

        // If specified always include the default types ...

        if (AlwaysIncludeDefault)
          Types_ = Types_Merge(value, TypeLoaderWinCtrl.NamedTypeWithObj.FromTypes(DefaultTypes));
        else
          Types_ = value;

        if (TypesChanged != null)
          TypesChanged(typeof(DosePlanReaderTypes), EventArgs.Empty);
      }
    }

    public static event EventHandler TypesChanged;

    /// <summary>
    /// Entries that are already NamedTypeWithObj are kept as they are, so their reader instances
    /// survive. Others are wrapped in new entries. The result is assigned through the Types setter.
    /// </summary>
    public static void Types_Assign(params TypeLoaderWinCtrl.NamedType[] Types)
    {
      TypeLoaderWinCtrl.NamedTypeWithObj[] nta = new TypeLoaderWinCtrl.NamedTypeWithObj[Types.Length];

      for (int i = 0; i < Types.Length; i++)
      {
        if (Types[i] is TypeLoaderWinCtrl.NamedTypeWithObj)
          nta[i] = Types[i] as TypeLoaderWinCtrl.NamedTypeWithObj;
        else
          nta[i] = new TypeLoaderWinCtrl.NamedTypeWithObj(Types[i]);
      }

      DosePlanReaderTypes.Types = nta;
    }

    public static void Types_Assign(params System.Type[] Types)
    {
      TypeLoaderWinCtrl.NamedTypeWithObj[] nta = new TypeLoaderWinCtrl.NamedTypeWithObj[Types.Length];

      for (int i = 0; i < Types.Length; i++)
        nta[i] = new TypeLoaderWinCtrl.NamedTypeWithObj(Types[i]);

      DosePlanReaderTypes.Types = nta;
    }

    /// <summary>
    /// Types whose full name is already in the list are skipped. New ones go after the existing
    /// entries, for example [A,B] plus (B,C) gives [A,B,C]. The setter, and with it TypesChanged,
    /// runs only when at least one type was added.
    /// </summary>
    public static void Types_Append(params System.Type[] Types)
    {
      TypeLoaderWinCtrl.NamedTypeWithObj[] TypesOld = DosePlanReaderTypes.Types;
      ArrayList TypesAdd = new ArrayList();
      TypeLoaderWinCtrl.NamedTypeWithObj[] ntwos;
      for (int i = 0; i < Types.Length; i++)
      {
        ntwos = TypesOld.Filter(ntwox => ntwox.Type.FullName == Types[i].FullName);
        if (ntwos.Length == 0)
          TypesAdd.Add(new TypeLoaderWinCtrl.NamedTypeWithObj(Types[i]));
      }
      if (TypesAdd.Count > 0)
      {
        TypesAdd.InsertRange(0, TypesOld);
        DosePlanReaderTypes.Types = (TypesAdd.ToArray(typeof(TypeLoaderWinCtrl.NamedTypeWithObj)) as TypeLoaderWinCtrl.NamedTypeWithObj[]);
      }
    }

    /// <summary>
    /// Keeps all of T1 in order and appends each T2 entry whose full type name has no match in T1.
    /// For example, T1 [A,B] and T2 [B,C] give [A,B,C]. When nothing is added, the same T1 array is
    /// returned rather than a copy.
    /// </summary>
    public static TypeLoaderWinCtrl.NamedTypeWithObj[] Types_Merge(TypeLoaderWinCtrl.NamedTypeWithObj[] T1, TypeLoaderWinCtrl.NamedTypeWithObj[] T2)
    {
      ArrayList TypesAdd = new ArrayList();
      for (int i = 0; i < T2.Length; i++)
      {
        if (T1.First(ntx => ntx.Type.FullName == T2[i].Type.FullName) == null)
        {
          TypesAdd.Add(T2[i]);
        }
      }
      if (TypesAdd.Count > 0)
      {
        TypesAdd.InsertRange(0, T1);
        return TypesAdd.ToArray(typeof(TypeLoaderWinCtrl.NamedTypeWithObj)) as TypeLoaderWinCtrl.NamedTypeWithObj[];
      }
      else
        return T1;
    }

    // Type management methods - end


    private static TypeLoaderDialog TypeDialog_ = null;
    /// <summary>
    /// The dialog is created once, but its title and type acceptor are set again on every read. The
    /// acceptor admits types implementing one of the four reader interfaces and rejects interfaces.
    /// </summary>
    public static TypeLoaderDialog TypeDialog
    {
      get
      {
        if (TypeDialog_ == null)
        {
          TypeDialog_ = new TypeLoaderDialog();
          TypeDialog_.Icon = Icons.PreDef.DoseReader;
        }

        TypeDialog_.Text = "Dose Plan Reader Management";

        TypeDialog_.TypeLoaderWinCtrl.TypeAcceptor = tx => 
        {
          if (!(typeof(IDosePlanReader).IsAssignableFrom(tx) || typeof(IDosePlanReaderFile).IsAssignableFrom(tx) || typeof(IDosePlanFloatReader).IsAssignableFrom(tx) || typeof(IDosePlanFloatReaderFile).IsAssignableFrom(tx)))
            return false;
          else if (tx.IsInterface)
            return false;
          else
            return true;
        };

        return TypeDialog_;
      }
    }

    /// <summary>
    /// Loads the current Types into the dialog before showing it, so the user edits the present
    /// list. On OK, the edited list goes through the Types setter, so invalid types are dropped and
    /// defaults may be added back. The reported count is the list after that step, which can be
    /// longer than what the user kept.
    /// </summary>
    public static void TypeDialogEdit(Control Parent)
    {
      TypeLoaderDialog TypeDialog = DosePlanReaderTypes.TypeDialog;

      // We want to remember current TypeLoaderWinCtrl so we set it up first (this will be the previous known types plus the default types)

      TypeLoaderWinCtrl tlwc = TypeDialog.TypeLoaderWinCtrl;
      tlwc.Types = DosePlanReaderTypes.Types;

      // Takes appearance from Parent and centers on the first open form. When Parent is not a
      // BaseControl, the first open form supplies the appearance instead.
      TypeDialog.CopyFrom(Parent);
      var fc = Application.OpenForms; if (fc.Count > 0) TypeDialog.CenterToForm(fc[0]);
      if (!(Parent is BaseControl) && fc.Count > 0) TypeDialog.CopyFrom(fc[0]);

      if (TypeDialog.ShowDialog() == DialogResult.OK)
      {
        // Control being edited ...

        if (Parent != null)
          Parent.Refresh();

        // Assign types ...

        TypeLoaderWinCtrl.NamedType[] Types = TypeDialog.TypeLoaderWinCtrl.Types;

        TypeLoaderWinCtrl.NamedTypeWithObj[] nta = new TypeLoaderWinCtrl.NamedTypeWithObj[Types.Length];
        for (int i = 0; i < Types.Length; i++)
        {
          if (Types[i] is TypeLoaderWinCtrl.NamedTypeWithObj)
            nta[i] = Types[i] as TypeLoaderWinCtrl.NamedTypeWithObj;
          else
            nta[i] = new TypeLoaderWinCtrl.NamedTypeWithObj(Types[i]);
        }

        DosePlanReaderTypes.Types = nta;

        // Request a progress report ...

        if (Parent is IProgressReporter)
          (Parent as IProgressReporter).ProgressStatusRequest(DosePlanReaderTypes.Types.Length.ToString() + " dose plan reader types assigned.");
      }
    }


    private static InputDialog PlanSelectorDialog_ = null;
    /// <summary>
    /// The dialog content is built once and reused. ReadFromFile reaches the selector through
    /// InputWinCtrl.ClientControl, expecting a BaseControlLabelled that wraps a
    /// BitmapManagedSelectorWinCtrl, so that nesting must be kept.
    /// </summary>
    private static InputDialog PlanSelectorDialog
    {
      // Used to select plan among form file, containing multiple plans

      get
      {
        var fc = Application.OpenForms;

        // Dialog ...

        if (PlanSelectorDialog_ == null)
        {
          // Content

          string txt_Prefix = "selected plan: ";

          BitmapManagedSelectorWinCtrl bms_Selector = new BitmapManagedSelectorWinCtrl(Orientation.Horizontal, new BitmapManaged[0]);
          BaseControlLabelled bcl_Selector = new BaseControlLabelled(bms_Selector, txt_Prefix);
          // Half the primary screen's width, and 128 pixels taller than the label text.
          bcl_Selector.Size = new Size(Screen.PrimaryScreen.Bounds.Width / 2, bcl_Selector.LabelHeight(txt_Prefix) + 128);
          bms_Selector.BitmapManagedSelectedIndexChanged += (ss, ee) =>
          {
            // For example, selecting the second of five plans named "Beam" shows "selected plan:
            // Beam - 2/5". A negative index shows "N/A".
            bcl_Selector.Text = txt_Prefix + (bms_Selector.BitmapManagedSelectedIndex >= 0 ? bms_Selector.BitmapManagedSelected().Name + " - " + (bms_Selector.BitmapManagedSelectedIndex + 1).ToString() + "/" + bms_Selector.BitmapManagedArray.Length.ToString() : "N/A");
          };

          // Dialog

          PlanSelectorDialog_ = new InputDialog(bcl_Selector, "File includes multiple plans.  Select the plan to be loaded.");

          // Text

          PlanSelectorDialog_.Text = "Treatment plan selector";
          if (fc.Count > 0)
            PlanSelectorDialog_.CenterToForm(fc[0]);
        }

        // Icon ...

        PlanSelectorDialog_.Icon = Icons.PreDef.Reader;

        // Center ...

        if (fc.Count > 0)
          PlanSelectorDialog_.CopyFrom(fc[0]);

        // Return ...

        return PlanSelectorDialog_;
      }
    }


    private static Plane3DPerpendicularSelectorDialog Plane3DPerpendicularSelectorDialog_ = null;
    /// <summary>
    /// Created once. On every read it is centered again over the first open form and takes that
    /// form's appearance. ReadFromFile uses it as an InputDialog whose client control is a
    /// Plane3DPerpendicularSelectorWinCtrl.
    /// </summary>
    private static Plane3DPerpendicularSelectorDialog Plane3DPerpendicularSelectorDialog
    {
      // Used to select perpendicular orientation for bitmap interpretation

      get
      {
        var fc = Application.OpenForms;

        // Dialog ...

        if (Plane3DPerpendicularSelectorDialog_ == null)
        {
          // Dialog

          Plane3DPerpendicularSelectorDialog_ = new Plane3DPerpendicularSelectorDialog();

          // Text

          Plane3DPerpendicularSelectorDialog_.Text = "Treatment plan selector";
          if (fc.Count > 0)
            Plane3DPerpendicularSelectorDialog_.CenterToForm(fc[0]);
        }

        // Icon ...

        Plane3DPerpendicularSelectorDialog_.Icon = Icons.PreDef.Reader;

        // Center ...

        if (fc.Count > 0)
        {
          Plane3DPerpendicularSelectorDialog_.CopyFrom(fc[0]);
          Plane3DPerpendicularSelectorDialog_.CenterToForm(fc[0]);
        }

        // Return ...

        return Plane3DPerpendicularSelectorDialog_;
      }
    }

    // Dose plan file history ...

    private static HistoryBuffer<HistoryData> DosePlanFileHistory_ = new HistoryBuffer<HistoryData>() { LengthMax = 24 };
    /// <summary>
    /// One history entry, pairing a file with the reader type that opened it. Equality compares
    /// only FileName, so two entries for the same file with different reader types count as equal.
    /// </summary>
    private struct HistoryData
    {
      public string FileName;
      public System.Type Type;

      public override bool Equals(object obj)
      {
        if (obj is HistoryData)
          return ((HistoryData)obj).FileName == FileName;
        else
          return false;
      }

      public override int GetHashCode()
      {
        return base.GetHashCode();
      }
    }

    /// <summary>
    /// File names in history order. They line up index by index with DosePlanTypeHistory.
    /// </summary>
    public static string[] DosePlanFileHistory
    {
      get
      {
        return DosePlanFileHistory_.Objects.Convert(hdx => hdx.FileName);
      }
    }

    public static System.Type[] DosePlanTypeHistory
    {
      get
      {
        return DosePlanFileHistory_.Objects.Convert(hdx => hdx.Type);
      }
    }

    /// <summary>
    /// Keys are the prefix plus "_" and a number: 1 holds Types, 2 a flag that is true when the
    /// management dialog was never created, 10 and 11 the dialog's control state and size (written
    /// only when it exists), and 20 and 21 the history types and file names as parallel arrays.
    /// </summary>
    public static void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      bool _TypeDialog = TypeDialog_ == null;

      info.AddValue(prefix + 1, Types);
      info.AddValue(prefix + 2, _TypeDialog);

      if (!_TypeDialog)
      {
        TypeDialog_.TypeLoaderWinCtrl.GetObjectData(prefix + 10, info, context);
        BasicsWinCtrl.RecurSerializableDrawing.AddSize(info, prefix + 11, TypeDialog_.Size);
      }

      info.AddValue(prefix + 20, DosePlanFileHistory_.Objects.Convert(hdx => hdx.Type));
      info.AddValue(prefix + 21, DosePlanFileHistory_.Objects.Convert(hdx => hdx.FileName));
    }

    /// <summary>
    /// Types is restored through the setter, so filtering, the default merge and TypesChanged all
    /// apply. When the saved flag says the dialog existed, reading TypeDialog creates it before its
    /// state is applied.
    /// </summary>
    public static void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      Types = info.GetValue(prefix + 1, typeof(TypeLoaderWinCtrl.NamedTypeWithObj[])) as TypeLoaderWinCtrl.NamedTypeWithObj[];
      bool _TypeDialog = info.GetBoolean(prefix + 2);

      if (!_TypeDialog)
      {
        TypeLoaderDialog tld = DosePlanReaderTypes.TypeDialog;
        tld.TypeLoaderWinCtrl.SetObjectData(prefix + 10, info, context);
        tld.Size = BasicsWinCtrl.RecurSerializableDrawing.GetSize(info, prefix + 11);
      }

      System.Type[] Type_A = info.GetValue(prefix + 20, typeof(System.Type[])) as System.Type[];
      string[] FileName_A = info.GetValue(prefix + 21, typeof(string[])) as string[];

      // History is replaced only when both saved arrays have the same length. Entries are added
      // from the last saved index down to the first.
      if (Type_A.Length == FileName_A.Length)
      {
        int n = Type_A.Length;

        DosePlanFileHistory_.Clear();
        for (int i = n - 1; i >= 0; i--)
          DosePlanFileHistory_.Add(new HistoryData() { FileName = FileName_A[i], Type = Type_A[i] });
      }
    }

    // File selection ...

    public static OpenFileDialog DosePlanFileSelectionDialog(System.Type ReaderType)
    {
      OpenFileDialog FileSelection = FileDialogsFilmQa.DosePlanReaderFileSelectionDialog;

      string[] Ext_A = FileExtensionAttribute.GetExtensions(ReaderType);
      string Filter_Ext = Ext_A.Convert((sx, ix) => "*" + (sx.StartsWith(".") ? sx : "." + sx)).Concat("; ");

      if (Ext_A.IsNullOrEmpty())
        Ext_A = new string[] { "." };

      FileSelection.DefaultExt = Ext_A[0];
      FileSelection.Filter = ReaderType.DisplayName() + " (" + Filter_Ext + ")|" + Filter_Ext + "|All files (*.*)|*.*";

      return FileSelection;
    }

    private static System.Type DosePlanFileSelectionDialog_LasetSelected_ = null;
    /// <summary>
    /// Set only by the multi-type ReadFromFile after the user opens a file with a chosen filter.
    /// </summary>
    public static System.Type DosePlanFileSelectionDialog_LasetSelected
    {
      get
      {
        return DosePlanFileSelectionDialog_LasetSelected_;
      }
      private set
      {
        DosePlanFileSelectionDialog_LasetSelected_ = value;
      }
    }

    /// <summary>
    /// Offers every registered reader type in the file dialog.
    /// </summary>
    public static BitmapManaged ReadFromFile(IExceptionRequester ExceptionRequester)
    {
      return ReadFromFile(ExceptionRequester, Types.Convert(ntwox => ntwox.Type));
    }

    /// <summary>
    /// A null requester is replaced by a collector built on ExceptionCollector.ExceptionThrower.
    /// Each error is reported through the requester, and the method then returns null. Only the
    /// valid types are used from here on.
    /// </summary>
    public static BitmapManaged ReadFromFile(IExceptionRequester ExceptionRequester, System.Type[] DosePlanReaderType)
    {
      // Exception requester ...

      if (ExceptionRequester == null) ExceptionRequester = new ExceptionCollector(ExceptionCollector.ExceptionThrower);

      // Accept only valid reader types ...

      if (DosePlanReaderType.IsNullOrEmpty())
      {
        ExceptionRequester.ExceptionRequest("DosePlanReaderTypes.ReadFromFile: Reader type array cannot be null or empty.");
        return null;
      }

      System.Type[] DosePlanReaderType_A = DosePlanReaderType.Filter(tx => IsValidDosePlanReaderType(tx));

      if (DosePlanReaderType_A.IsNullOrEmpty())
      {
        ExceptionRequester.ExceptionRequest("DosePlanReaderTypes.ReadFromFile: Array of " + DosePlanReaderType.Length.ToLongString() + " reader type" + (DosePlanReaderType.Length > 1 ? "s" : "") + " does not include any valid type.");
        return null;
      }

      DosePlanReaderType = DosePlanReaderType_A;

      // Update reader type selection ...

      TypeLoaderWinCtrl.NamedTypeWithObj ntx;
      {
        List<TypeLoaderWinCtrl.NamedTypeWithObj> NewTypes = new List<TypeLoaderWinCtrl.NamedTypeWithObj>();

        for (int i = 0; i < DosePlanReaderType.Length; i++)
        {
          string DosePlanReaderTypeName = DosePlanReaderType[i].FullName;
          // Reader types are matched by full name rather than by reference, so a matching type
          // that is already registered reuses its existing NamedTypeWithObj.
          ntx = Types.First(ntwox => ntwox.Type.FullName == DosePlanReaderTypeName);
          if (ntx == null)
            NewTypes.Add(new TypeLoaderWinCtrl.NamedTypeWithObj(DosePlanReaderType[i]));
        }

        // Types not yet registered are inserted at the front of the list and pass through the
        // Types setter.
        if (NewTypes.Count > 0)
          Types = Types.InsertRange(0, NewTypes.ToArray());
      }

      // Assemble file dialog parameters ...

      OpenFileDialog FileSelection = FileDialogsFilmQa.DosePlanReaderFileSelectionDialog;

      // One filter entry per reader type, with no "All files" entry. The first type supplies
      // DefaultExt.
      string[] TypeDescriptor_A = new string[DosePlanReaderType.Length];
      int Flt = -1;
      for (int i = 0; i < TypeDescriptor_A.Length; i++)
      {
        string[] Ext_A = FileExtensionAttribute.GetExtensions(DosePlanReaderType[i]);
        if (Ext_A.IsNullOrEmpty())
          Ext_A = new string[] { "." };

        if (i == 0)
          FileSelection.DefaultExt = Ext_A[0];

        string Filter_Ext = Ext_A.Convert((sx, ix) => "*" + (sx.StartsWith(".") ? sx : "." + sx)).Concat("; ");

        TypeDescriptor_A[i] = DosePlanReaderType[i].DisplayName() + " (" + Filter_Ext + ")|" + Filter_Ext;

        if (DosePlanReaderType[i] == DosePlanFileSelectionDialog_LasetSelected)
          Flt = i;
      }
      FileSelection.Filter = TypeDescriptor_A.Concat("|");

      // Read dose plan ...

      if (FileSelection.ShowDialog() == DialogResult.OK)
      {
        // FilterIndex is 1-based. For example, choosing the third filter gives index 2 and reads
        // with the third valid reader type.
        Flt = FileSelection.FilterIndex - 1;
        if (Flt < DosePlanReaderType.Length)
        {
          DosePlanFileSelectionDialog_LasetSelected = DosePlanReaderType[Flt];
          return ReadFromFile(DosePlanReaderType[Flt], FileSelection.FileName, ExceptionRequester);
        }
      }

      return null;
    }

    public static BitmapManaged ReadFromFile(System.Type DosePlanReaderType)
    {
      return ReadFromFile(DosePlanReaderType, null);
    }

    /// <summary>
    /// Core reader. It finds or registers the entry for the type by full name and uses the entry's
    /// reader object. It reads the file, stamps each bitmap with the file's full path, records the
    /// file in history and returns null for no result, the only bitmap for one result, or the
    /// user's choice from a selector dialog for several results.
    /// </summary>
    public static BitmapManaged ReadFromFile(System.Type DosePlanReaderType, string FileName, IExceptionRequester ExceptionRequester)
    {
      // Exception requester ...

      if (ExceptionRequester == null) ExceptionRequester = new ExceptionCollector(ExceptionCollector.ExceptionThrower);

      // Object type ...

      string DosePlanReaderTypeName = DosePlanReaderType.FullName;
      TypeLoaderWinCtrl.NamedTypeWithObj ntx = Types.First(ntwox => ntwox.Type.FullName == DosePlanReaderTypeName);
      if (ntx == null)
      {
        ntx = new TypeLoaderWinCtrl.NamedTypeWithObj(DosePlanReaderType);
        Types = Types.Insert(0, ntx);
      }

      // Obtain read ...

      System.IO.Stream IStreamInstance = null;
      // The reader instance belongs to the entry and is reused across reads until Dispose clears
      // the list.
      object obj = ntx.Object;

      BitmapManaged[] bma = null;
      // Interfaces are tested in this order and only the first match is used: stream float reader,
      // file float reader, stream reader, file reader. Float plans are converted to BitmapManaged.
      if (obj is IDosePlanFloatReader)
      {
        IStreamInstance = File.OpenRead(FileName);
        DosePlanFloat[] dpa = (obj as IDosePlanFloatReader).Read(IStreamInstance);
        if (dpa != null)
          bma = dpa.Convert(dpfx => dpfx.ToBitmapManaged());
      }
      else if (obj is IDosePlanFloatReaderFile)
      {
        DosePlanFloat[] dpa = (obj as IDosePlanFloatReaderFile).Read(FileName);
        if (dpa != null)
          bma = dpa.Convert(dpfx => dpfx.ToBitmapManaged());
      }
      else if (obj is IDosePlanReader)
      {
        IStreamInstance = File.OpenRead(FileName);
        bma = (obj as IDosePlanReader).Read(IStreamInstance);
      }
      else if (obj is IDosePlanReaderFile)
      {
        bma = (obj as IDosePlanReaderFile).Read(FileName);
      }

      // Fill in file name ...

      if (!bma.IsNullOrEmpty())
      {
        string fname = Path.GetFullPath(FileName);
        bma.Iterate(bmx => bmx.Uri = new Uri(fname));
      }

      if (IStreamInstance != null)
      {
        IStreamInstance.Close();
        IStreamInstance.Dispose();
      }

      // Update history ...

      DosePlanFileHistory_.Add(new HistoryData() { FileName = FileName, Type = DosePlanReaderType });

      // Multi-plan plan collection ..

      if (bma.IsNullOrEmpty())
        return null;
      else if (bma.Length == 1)
        return bma[0];

      // Scaled bitmaps are needed only by the 3D plane selector branch.
      IBitmapF[] bfa = bma.Convert(bmx => bmx.BitmapFScaledToSI());


      // A DicomBitmapManagedCube3D tag on the first bitmap, keyed by that type's Name, decides the
      // dialog: without it the user picks one plan from the list, and with it the user picks a
      // plane through the 3D cube.
      DicomPlane3DSelectorWinCtrl.DicomBitmapManagedCube3D dm3_1 = bma[0].Tags[typeof(DicomPlane3DSelectorWinCtrl.DicomBitmapManagedCube3D).Name] as DicomPlane3DSelectorWinCtrl.DicomBitmapManagedCube3D;

      if (dm3_1 == null)
      {
        InputDialog id = PlanSelectorDialog;
        BaseControlLabelled bcl = id.InputWinCtrl.ClientControl as BaseControlLabelled;
        BitmapManagedSelectorWinCtrl bms = bcl.ClientControl as BitmapManagedSelectorWinCtrl;

        bms.BitmapManagedArray = bma;
        bms.BitmapManagedSelectedIndex = 0;
        // The extra hint is added only for files with a .dcm extension, compared
        // case-insensitively.
        bcl.ToolTip_Caption = "Select the image to be loaded." + (Path.GetExtension(FileName).ToLower() == ".dcm" ? "Use general DICOM reader to interpolate image across the 3D cube data" : string.Empty);

        id.Icon = DrawingFormsExtensions.DisplayIcon(obj.GetType());
        id.Text = obj.GetType().DisplayName() + " plan selector";
        var af = Form.ActiveForm;
        if (af != null)
        {
          id.CopyFrom(af);
          id.CenterToForm(af);
        }

        if (id.ShowDialog() == DialogResult.OK)
          return bms.BitmapManagedSelected();
      }
      else
      {
        InputDialog id = Plane3DPerpendicularSelectorDialog;
        Plane3DPerpendicularSelectorWinCtrl p3dw = (id.InputWinCtrl.ClientControl as Plane3DPerpendicularSelectorWinCtrl);

        // Reuses the resolution left from the previous use when it is regular and non-empty, and
        // otherwise uses the default resolution.
        PointF res = p3dw.BitmapInterpolationResolutionDpi.IsRegularAndNonEmpty() ? p3dw.BitmapInterpolationResolutionDpi : DicomPlane3DSelectorWinCtrl.BitmapInterpolationResolutionDpiDefault;
        p3dw.Assign(bfa, dm3_1.BitmapCube3D_Z_m, dm3_1.BasisX, dm3_1.BasisY, res, dm3_1.IsoCenter, dm3_1.BitmapCube3DUnitId);
        p3dw.ProgressStatusRequest("Dicom file with " + dm3_1.BitmapFArray.Length.ToLongString() + " image" + (dm3_1.BitmapFArray.Length == 1 ? "" : "s") +  " loaded from '" + FileName + "'.");

        id.Icon = DrawingFormsExtensions.DisplayIcon(obj.GetType());
        id.Text = obj.GetType().DisplayName() + " plan selector";
        var af = Form.ActiveForm;
        if (af != null)
        {
          id.CopyFrom(af);
          id.CenterToForm(af);
        }

        // Cancelling either selector dialog ends in the null return below.
        if (id.ShowDialog() == DialogResult.OK)
          return p3dw.BitmapInterpolated;
      }

      return null;
    }

    /// <summary>
    /// Validates the type, registers it at the front of Types when its full name is new, and opens
    /// a single-type file dialog. If an entry with the same full name already exists, that entry's
    /// type builds the dialog filter. The type passed in is still the one used for reading.
    /// </summary>
    public static BitmapManaged ReadFromFile(System.Type DosePlanReaderType, IExceptionRequester ExceptionRequester)
    {
      // Exception requester ...

      if (ExceptionRequester == null) ExceptionRequester = new ExceptionCollector(ExceptionCollector.ExceptionThrower);

      // Accept only valid reader types ...

      if (DosePlanReaderType == null)
      {
        ExceptionRequester.ExceptionRequest("DosePlanReaderTypes.ReadFromFile: Reader type cannot be null.");
        return null;
      }

      if (!IsValidDosePlanReaderType(DosePlanReaderType))
      {
        ExceptionRequester.ExceptionRequest("DosePlanReaderTypes.ReadFromFile: Reader type '" + DosePlanReaderType.Name + "' is not an applicable type.");
        return null;
      }

      // Update reader type selection ...

      string DosePlanReaderTypeName = DosePlanReaderType.FullName;
      TypeLoaderWinCtrl.NamedTypeWithObj ntx = Types.First(ntwox => ntwox.Type.FullName == DosePlanReaderTypeName);
      if (ntx == null)
      {
        ntx = new TypeLoaderWinCtrl.NamedTypeWithObj(DosePlanReaderType);
        Types = Types.Insert(0, ntx);
      }

      // Read ...

      OpenFileDialog FileSelection = DosePlanFileSelectionDialog(ntx.Type);

      if (FileSelection.ShowDialog() == DialogResult.OK)
        return ReadFromFile(DosePlanReaderType, FileSelection.FileName, ExceptionRequester);

      return null;
    }

    /// <summary>
    /// Valid indexes run from 0 to Length - 1, so a full history of 24 accepts 0 to 23. The stored
    /// type and file are read again, which adds the file to history once more.
    /// </summary>
    public static BitmapManaged ReadFromFile(int HistoryIndex, IExceptionRequester ExceptionRequester)
    {
      // Exception requester ...

      if (ExceptionRequester == null) ExceptionRequester = new ExceptionCollector(ExceptionCollector.ExceptionThrower);

      // Find preveious

      if ((DosePlanFileHistory_.Length <= HistoryIndex) || (0 > HistoryIndex))
      {
        ExceptionRequester.ExceptionRequest("DosePlanReaderTypes.ReadFromFile: History index = '" + HistoryIndex.ToString() + "' out of range, expected 0 - " + (DosePlanFileHistory_.Length - 1).ToString() + ".");
        return null;
      }

      HistoryData hdx = DosePlanFileHistory_.Objects[HistoryIndex];
      return ReadFromFile(hdx.Type, hdx.FileName, ExceptionRequester);
    }

    // Cleanup ...

    public static void Dispose()
    {
      if (Types_ != null)
      {
        for (int i = 0; i < Types_.Length; i++)
        {
          if (Types_[i].ObjectCreated)
          {
            System.Object o = Types_[i].Object;
            if (o is System.IDisposable)
              (o as System.IDisposable).Dispose();
          }
        }

        Types_ = null;
      }
    }
  }
}
