/*
 * Holds one program-wide list of comparison mapping types that every button of this kind shares.
 * It also holds, per button, the mapping that is currently chosen. The list is filled with the
 * defaults on first read. Each assignment turns null into an empty list, adds back the defaults if
 * AlwaysIncludeDefault is set, and raises a static change event. TypeDialogEdit sends the list
 * through a type dialog and assigns the result back. A click on a button opens a menu built from
 * the current list, and picking an entry creates a new instance of that type as the button's
 * mapping.
 */
using System;
using System.Windows.Forms;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Button that selects the comparison mapping among the known mapping types (its menu lists
  /// them); the known types are managed with TypeDialogEdit.
  /// </summary>
  public class BitmapComparerMappingButtonWinCtrl : ButtonWinCtrl
  {
    public static bool TypeManagementPermission { get; set; } = true;
    /// <summary>
    /// Only the TypesKnown setter reads this, at the moment of assignment; changing it later does
    /// not alter a list already stored.
    /// </summary>
    public static bool AlwaysIncludeDefault { get; set; } = true;

    /// <summary>
    /// Builds a new list on every read, holding only the difference mapping.
    /// </summary>
    public static ArrayReadOnlyScalar<TypeLoaderWinCtrl.NamedTypeWithObj> BitmapComparerMapping_TypesKnown_Default
      => new ArrayReadOnlyScalar<TypeLoaderWinCtrl.NamedTypeWithObj>(TypeLoaderWinCtrl.NamedTypeWithObj.FromTypes(typeof(BitmapComparerMapping_Difference)));

    private static ArrayReadOnlyScalar<TypeLoaderWinCtrl.NamedTypeWithObj> TypesKnown_;
    /// <summary>The mapping types offered; with AlwaysIncludeDefault the defaults are added to any assignment.</summary>
    public static ArrayReadOnlyScalar<TypeLoaderWinCtrl.NamedTypeWithObj> BitmapComparerMapping_TypesKnown
    {
      // The first read stores the defaults without raising TypesKnownChanged.
      get { return TypesKnown_ ?? (TypesKnown_ = BitmapComparerMapping_TypesKnown_Default); }
      set
      {
        // The ~ operator yields the items as an array; a null value becomes an empty array, so the
        // result still gets the defaults.
        TypeLoaderWinCtrl.NamedTypeWithObj[] V = value == null ? new TypeLoaderWinCtrl.NamedTypeWithObj[0] : ~value;
        if (AlwaysIncludeDefault)
          foreach (TypeLoaderWinCtrl.NamedTypeWithObj d in ~BitmapComparerMapping_TypesKnown_Default)
            if (!Array.Exists(V, vx => vx.Type == d.Type)) V = V.Append(new[] { d });
        TypesKnown_ = new ArrayReadOnlyScalar<TypeLoaderWinCtrl.NamedTypeWithObj>(V);
        // The event is static, so the sender is the class type rather than an instance.
        BitmapComparerMapping_TypesKnownChanged?.Invoke(typeof(BitmapComparerMappingButtonWinCtrl), EventArgs.Empty);
      }
    }
    public static event EventHandler BitmapComparerMapping_TypesKnownChanged;

    /// <summary>Edits the known mapping types in the type dialog.</summary>
    public static void TypeDialogEdit(Control Parent)
    {
      using (TypeLoaderDialog D = new TypeLoaderDialog())
      {
        D.TypeLoaderWinCtrl.Types = Array.ConvertAll(~BitmapComparerMapping_TypesKnown, ntx => (TypeLoaderWinCtrl.NamedType)ntx);
        // Any result other than OK leaves the known list unchanged.
        if (D.ShowDialog(Parent) != DialogResult.OK) return;
        // Assigning through the property re-adds any defaults and raises TypesKnownChanged, so the
        // count reported next includes those defaults.
        BitmapComparerMapping_TypesKnown = new ArrayReadOnlyScalar<TypeLoaderWinCtrl.NamedTypeWithObj>(Array.ConvertAll(D.TypeLoaderWinCtrl.Types, ntx => new TypeLoaderWinCtrl.NamedTypeWithObj(ntx)));
        if (Parent is IProgressReporter)
          (Parent as IProgressReporter).ProgressStatusRequest(BitmapComparerMapping_TypesKnown.Length + " comparison map types assigned.");
      }
    }

    private IBitmapComparerMapping BitmapComparerMapping_;
    public IBitmapComparerMapping BitmapComparerMapping
    {
      get { return BitmapComparerMapping_; }
      set
      {
        BitmapComparerMapping_ = value;
        // A null mapping shows "No comparison" as the button text.
        Text = value != null ? value.DisplayName : "No comparison";
        // Raised on every assignment, even when the same mapping is set again.
        BitmapComparerMappingChanged?.Invoke(this, EventArgs.Empty);
      }
    }
    public event EventHandler BitmapComparerMappingChanged;

    public BitmapComparerMappingButtonWinCtrl()
    {
      PushButtonMode = false;
      ContextMenuStrip = ContextMenuStripNew((s, e) =>
      {
        ToolStripItemCollection I = (s as ContextMenuStrip).Items;
        I.Clear();
        foreach (TypeLoaderWinCtrl.NamedTypeWithObj t in ~BitmapComparerMapping_TypesKnown)
        {
          // Each menu entry's click handler captures its own type from this copy.
          TypeLoaderWinCtrl.NamedTypeWithObj tt = t;
          // Picking an entry makes a new instance; if New() returns something that is not an
          // IBitmapComparerMapping, the cast gives null and the button shows "No comparison". An
          // entry is checked when the current mapping's exact type matches.
          I.Add(ToolStripMenuItemNew(t.DisplayName, (ss, ee) => BitmapComparerMapping = tt.New() as IBitmapComparerMapping,
            BitmapComparerMapping_ != null && BitmapComparerMapping_.GetType() == t.Type));
        }
      });
      // Opens the menu just below the button's bottom-left corner.
      Click += (s, e) => ContextMenuStrip.Show(this, 0, Height);
      // Every button starts with a relative difference mapping.
      BitmapComparerMapping = new BitmapComparerMapping_Difference();
    }
  }
}
