/*
 * Compares a dose map taken from this object's single dose-distribution dependence with a
 * treatment plan dose map (Reference). The dependence's Dose array feeds Client_:
 * Client_DependencyIndex picks one entry, clamped into range, which is rotated and flipped by
 * DoseMapRotate and DoseMapFlip. ClientRegistered and ComparisonMap hold maps derived from that
 * pair and are emptied whenever the plan, the dependence or the selection changes. Setting a plan
 * also checks its channel units and, by the static assignment mode, may copy the registration
 * template's fiducial pattern onto it. State is stored under numbered keys whose newer entries are
 * gated by ClassVersion. Flags block nested calls during loading, fiducial assignment and
 * image-context handling.
 */
using Basics;
using BasicsWinCtrl;
using Resources;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;


namespace FilmQaWinCtrl
{
    [LicenseProvider(typeof(BaseLicenseProvider))]
    [Description("Film to plan comparison with registration.")]
    [DisplayName("Film to plan comparison")]
    public partial class TreatmentObject_DoseToPlanComparison : TreatmentObject, 
        ITreatmentObject, IBitmapManagedArrayRef, IRecurSerializable, ICloneable, IChangeable, ITreatmentObject_ImageComparison, ITreatmentObjectRebuildable, IContextMenuStripItemsRef
    {
        /// <summary>
        /// Chooses when UpdateRegistrationFiducialPatternAssignment copies the template pattern
        /// onto the plan. Always copies every time. PlansWithoutFiducialsOnly copies only when the
        /// plan has no fiducials of the pattern's types. PlansWithInproperFiducialNumber copies
        /// only when that count differs from the pattern's and the plan's float count differs from
        /// the orientation count. Never skips. The value is stored as an int by
        /// GetObjectDataStatic.
        /// </summary>
        public enum RegistrationFiducialPatternAssignmentModes : int { Always, PlansWithoutFiducialsOnly, PlansWithInproperFiducialNumber, Never };


        public static Icon Icon { get { return Resources.Icons.PreDef.DocDoubleDeltaRadiation; } }
        /// <summary>
        /// Class-wide defaults for new instances; the instance fields copy them at construction, so
        /// later changes leave existing objects unchanged.
        /// </summary>
        public static RotateType DoseMapRotateDefault { get; set; } = RotateType.None;
        public static FlipType DoseMapFlipDefault { get; set; } = FlipType.None;
        /// <summary>
        /// When true, "Open treatment plan" gets a submenu with one entry per reader type, and
        /// OpenTreatmentPlanMethod returns without doing anything; when false, the item itself
        /// opens the plan through OpenTreatmentPlanMethod.
        /// </summary>
        public static bool DosePlanReaderPreselectionMenu { get; set; }
        /// <summary>
        /// Defaults to Never, so no fiducial pattern is copied automatically until a mode is picked
        /// from the context menu, which sets this for all instances.
        /// </summary>
        public static RegistrationFiducialPatternAssignmentModes RegistrationFiducialPatternAssignmentMode { get; set; } = RegistrationFiducialPatternAssignmentModes.Never;


        /// <summary>
        /// Written first by both serializers; readers use it to skip keys an older stream lacks,
        /// e.g. a version 5 stream has no key 17, so Client_DependencyIndex_ falls back to 0.
        /// </summary>
        const int ClassVersion = 6;

        /// <summary>
        /// Default names given to maps built from a null value; the plan keeps the name of the map
        /// it replaces.
        /// </summary>
        const string txt_Reference_Name = "Treatment plan";
        const string txt_Client_Name = "Dose map";
        static readonly string txt_ClientRegistered_Name = "Dose map registered";
        const string txt_ComparisonMap_Name = "Comparison dose to plan";


        /// <summary>
        /// Writes the class-wide settings under keys prefix_1 to prefix_5, with enums stored as
        /// ints so SetObjectDataStatic can cast them back.
        /// </summary>
        public static void GetObjectDataStatic(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            // The underscore separates the caller's prefix from the key number, e.g. prefix "X"
            // gives keys "X_1" to "X_5".
            prefix += "_";

            info.AddValue(prefix + (1).ToString(), TreatmentObject_DoseToPlanComparison.ClassVersion);
            info.AddValue(prefix + (2).ToString(), (int)DoseMapRotateDefault);
            info.AddValue(prefix + (3).ToString(), (int)DoseMapFlipDefault);
            info.AddValue(prefix + (4).ToString(), DosePlanReaderPreselectionMenu);
            info.AddValue(prefix + (5).ToString(), (int)RegistrationFiducialPatternAssignmentMode);
        }
        /// <summary>
        /// Reads back what GetObjectDataStatic wrote; keys 2 and 3 are always read, while keys 4
        /// and 5 are read only from version 4 and 5 streams, so older streams leave those static
        /// settings as they are.
        /// </summary>
        public static void SetObjectDataStatic(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";

            int ClassVersion_Read = info.GetInt32(prefix + (1).ToString());
            DoseMapRotateDefault = (RotateType)info.GetInt32(prefix + (2).ToString());
            DoseMapFlipDefault = (FlipType)info.GetInt32(prefix + (3).ToString());
            if (ClassVersion_Read >= 4) DosePlanReaderPreselectionMenu = info.GetBoolean(prefix + (4).ToString());
            if (ClassVersion_Read >= 5) RegistrationFiducialPatternAssignmentMode = (RegistrationFiducialPatternAssignmentModes)info.GetInt32(prefix + (5).ToString());
        }

        /// <summary>
        /// Index into the dependence's Dose array; stored as given and only clamped where it is
        /// used (ClientRotatedFlipped, Client_DependencyIndex_Effective).
        /// </summary>
        int Client_DependencyIndex_ = 0;
        /// <summary>
        /// Reference_ is the plan and Client_ a read-only working copy of the selected, rotated
        /// dose map. ClientRegistered_ and ComparisonMap_ hold derived maps. ClientEmpty_ is built
        /// on demand and reset to null whenever the plan changes, so it is rebuilt at the new plan
        /// size.
        /// </summary>
        BitmapManaged Reference_, Client_, ClientRegistered_, ComparisonMap_, ClientEmpty_;
        RotateType DoseMapRotate_ = DoseMapRotateDefault;
        FlipType DoseMapFlip_ = DoseMapFlipDefault;
        /// <summary>
        /// True while SetObjectData runs; blocks nested loads and suppresses automatic fiducial
        /// assignment and the unit-mismatch dialog during loading.
        /// </summary>
        bool SetObjectDataActive = false;
        /// <summary>
        /// Blocks nested runs of UpdateRegistrationFiducialPatternAssignment while it is replacing
        /// the plan's fiducials.
        /// </summary>
        bool UpdateRegistrationFiducialPatternAssignmentActive=false;

        /// <summary>
        /// Comparison mapping kept and serialized with the object; null unless set or read from a
        /// stream of version 3 or later.
        /// </summary>
        IBitmapComparerMapping BitmapComparerMapping_;

        /// <summary>
        /// The license key granted for this type must equal the type's GUID string; otherwise the
        /// constructor throws before Initialize runs.
        /// </summary>
        public TreatmentObject_DoseToPlanComparison()
            : base()
        {
            if (LicenseManager.Validate(typeof(TreatmentObject_DoseToPlanComparison), this).LicenseKey.CompareTo(typeof(TreatmentObject_DoseToPlanComparison).GUID.ToString()) != 0)
            {
                throw new Exception("License for '" + GetType().FullName + "' was not granted.");
            }

            Initialize();
        }

        /// <summary>
        /// Reference is copied before ClientRegistered on purpose: the Reference setter resets
        /// ClientRegistered to an empty map, so the reverse order would discard the cloned
        /// registered map. ComparisonMap is left as the empty map the Reference setter creates.
        /// </summary>
        public TreatmentObject_DoseToPlanComparison(TreatmentObject_DoseToPlanComparison From) : base(From)
        {
            Initialize();
            Reference = From.Reference.CloneSmart();
            ClientRegistered = From.ClientRegistered.CloneSmart();
        }

        /// <summary>
        /// Routes all three dependence events to one rebuild handler and declares exactly one
        /// dependence on a dose distribution, with TreatmentObject_DoseFromFilm02 as the default
        /// type.
        /// </summary>
        void Initialize()
        {
            DependenceChanged += new EventHandler(this_DependenceSomethingChanged);
            DependenceObjectChanged += new EventHandlerWithIndex(this_DependenceSomethingChanged);
            DependenceObjectContentChanged += new EventHandlerWithIndex(this_DependenceSomethingChanged);

            Dependence = new ArrayReadOnlyScalar<TreatmentDependence>(

                new TreatmentDependence(typeof(ITreatmentObject_DoseDistribution)) { TypeDefault = typeof(TreatmentObject_DoseFromFilm02) }
                );


            

            // Client_ has to exist before ClientReset and before the Reference setter, because
            // UpdateBitmapManagedArray and MessageUnitMismatch read the dose map.
            Client_ = BitmapManaged.New();
            ClientReset();
            // Null is replaced by an empty, named plan bitmap; through the setter this also gives
            // ClientRegistered_ and ComparisonMap_ their empty initial maps.
            Reference = null;
        }

        /// <summary>
        /// Key layout: 0 holds the version, 1 the base class subtree, and 10 to 17 this class's
        /// maps, orientation, dose map, mapping and selected dose index.
        /// </summary>
        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";

            info.AddValue(prefix + (0).ToString(), TreatmentObject_DoseToPlanComparison.ClassVersion);
            base.GetObjectData(prefix + (1).ToString(), info, context);
            info.AddValue(prefix + (10).ToString(), Reference_);
            info.AddValue(prefix + (11).ToString(), ClientRegistered_);
            info.AddValue(prefix + (12).ToString(), ComparisonMap_);
            info.AddValue(prefix + (13).ToString(), (int)DoseMapRotate_);
            info.AddValue(prefix + (14).ToString(), (int)DoseMapFlip_);
            info.AddValue(prefix + (15).ToString(), Client_);
            info.AddValue(prefix + (16).ToString(), BitmapComparerMapping_);
            info.AddValue(prefix + (17).ToString(), Client_DependencyIndex);
        }
        /// <summary>
        /// Restores the state written by GetObjectData. The plan and derived maps are filled in
        /// place with AssignFrom, so existing instances and their event subscriptions stay, and the
        /// Reference setter with its resets does not run.
        /// </summary>
        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            if (SetObjectDataActive) return;
            SetObjectDataActive = true;

            prefix += "_";
            try
            {
                int ClassVersion_Read = info.GetInt32(prefix + (0).ToString());
                base.SetObjectData(prefix + (1).ToString(), info, context);
                Reference_.AssignFrom(info.GetValue(prefix + (10).ToString(), typeof(BitmapManaged)) as BitmapManaged);
                // Derived maps are kept read-only; the flag is lifted only around the assignment
                // and set again right after.
                ClientRegistered_.ReadOnly = false;
                ClientRegistered_.AssignFrom(info.GetValue(prefix + (11).ToString(), typeof(BitmapManaged)) as BitmapManaged);
                ClientRegistered_.ReadOnly = true;
                ComparisonMap_.ReadOnly = false;
                ComparisonMap_.AssignFrom(info.GetValue(prefix + (12).ToString(), typeof(BitmapManaged)) as BitmapManaged);
                ComparisonMap_.ReadOnly = true;

                // Each version check matches the ClassVersion in which the key was added; a
                // missing key leaves the default or resets the value.
                if (ClassVersion_Read >= 1)
                {
                    DoseMapRotate_ = (RotateType)info.GetInt32(prefix + (13).ToString());
                    DoseMapFlip_ = (FlipType)info.GetInt32(prefix + (14).ToString());
                }

                if (ClassVersion_Read >= 2)
                {
                    // From version 2 on, Client_ is replaced by the stored instance instead of
                    // being filled in place; older streams rebuild it through ClientReset.
                    Client_ = info.GetValue(prefix + (15).ToString(), typeof(BitmapManaged)) as BitmapManaged;
                }
                else ClientReset();

                if (ClassVersion_Read >= 3)
                    BitmapComparerMapping_ = info.GetValue(prefix + (16).ToString(), typeof(IBitmapComparerMapping)) as IBitmapComparerMapping;
                else
                    BitmapComparerMapping_ = null;

                if (ClassVersion_Read >= 6) Client_DependencyIndex_ = info.GetInt32(prefix + (17).ToString());
                else Client_DependencyIndex_ = 0;

                // Rebuilds BitmapManagedArray because Client_ may now be a different instance.
                UpdateBitmapManagedArray();
            }
            finally
            {
                // The finally block clears the guard even if reading throws, so later loads are
                // not blocked.
                SetObjectDataActive = false;
            }
        }


        /// <summary>
        /// Valid once both the plan and the dose map hold data; registered and comparison maps are
        /// not required.
        /// </summary>
        public override bool IsValid
        {
            get
            {
                return Reference_.IsNotNullOrEmpty() && Client_.IsNotNullOrEmpty();
            }
        }
        public override string Description
        {
            get
            {
                return base.Description;
            }
        }

        /// <summary>
        /// Raised after every change made through the setters and after each rebuild.
        /// </summary>
        public override event EventHandler ContentChanged;

        /// <summary>
        /// The setter swaps the plan, moves the image-context subscription to the new instance,
        /// resets every map derived from the old plan, then raises ReferenceChanged and
        /// ContentChanged.
        /// </summary>
        public BitmapManaged Reference
        {
            get
            {
                return Reference_;
            }
            set
            {
                if (value == null)
                {
                    value = BitmapManaged.New(Size.Empty, BitmapManaged.ResolutionDpiDefault);
                    value.Name = txt_Reference_Name;
                }

                // The incoming bitmap takes over the old plan's name, or txt_Reference_Name if
                // there was none, so loading a plan does not rename the "Treatment plan" entry.
                string ReferenceNameOld = txt_Reference_Name;
                if (Reference_ != null)
                {
                    // Unsubscribes from the old plan so its image-context changes no longer reach
                    // this object.
                    Reference_.ImageContextChanged -= new EventHandler(Reference_ImageContextChanged);

                    ReferenceNameOld = Reference_.Name;
                }

                Reference_ = value;
                if (Reference_ != null)
                {
                    Reference_.ImageContextChanged += new EventHandler(Reference_ImageContextChanged);

                    // The plan is always typed Dose3DMC, which
                    // TreatmentObject_BitmapManaged_ContextMenuStrip_Opening uses to offer the
                    // open-plan items.
                    Reference_.BitmapType = BitmapTypes.Dose3DMC;
                    Reference_.Name = ReferenceNameOld;
                }

                // Derived maps depend on the plan's size. Clearing ClientEmpty_ makes it rebuild
                // at the new size, and assigning null makes the two setters build empty maps sized
                // to the new plan.
                ClientEmpty_ = null;
                ClientRegistered = null;
                ComparisonMap = null;

                UpdateBitmapManagedArray();
                // Runs after the new plan is in place, so the assignment mode can copy the
                // template pattern onto it.
                UpdateRegistrationFiducialPatternAssignment();

                // Called directly so the unit check also runs for a new plan whose image context
                // never raises a change.
                Reference_ImageContextChanged(this, EventArgs.Empty);

                if (ReferenceChanged != null) ReferenceChanged(this, EventArgs.Empty);
                if (ContentChanged != null) ContentChanged(this, EventArgs.Empty);
            }
        }
        public bool ReferenceIsEmpty { get { return Reference_.IsNullOrEmpty(); } }
        public event EventHandler ReferenceChanged;


        /// <summary>
        /// Fills Client_ from the selected dose map when it is empty, lifting read-only only for
        /// the assignment.
        /// </summary>
        public BitmapManaged Client
        {
            get
            {
                if (Client_.IsEmpty) { Client_.ReadOnly = false; Client_.AssignFrom(ClientRotatedFlipped()); Client_.ReadOnly = true; }

                return Client_;
            }
            set
            {
                // The dose map always follows the dependence, so direct assignment is reported as
                // an error and the value is ignored.
                ExceptionRequest(GetType().Name + ".Client_set: Client dose map is a dependence and cannot assigned directly.");
            }
        }
        public bool ClientIsEmpty { get { return Client_.IsNullOrEmpty(); } }
        public event EventHandler ClientChanged;

        /// <summary>
        /// Null becomes an empty map sized and resolved like the plan, or a default map if the plan
        /// is empty. The stored map is typed Dose3D and made read-only.
        /// </summary>
        public BitmapManaged ClientRegistered
        {
            get
            {
                return ClientRegistered_;
            }
            set
            {
                if (value == null)
                {
                    if (Reference.IsNotNullOrEmpty())
                        value = BitmapManaged.New(Reference.Size, Reference.Resolution);
                    else
                        value = BitmapManaged.New();
                    value.Name = txt_ClientRegistered_Name;
                }
                else if (value.Name.IsNullOrTrimmedEmpty()) value.Name = txt_ClientRegistered_Name;

                // When the old registered map has data and matches the new size (or the new size
                // is empty), and the new map has frames, the new map gets clones of the old
                // frames, so region selections survive recomputation.
                if (ClientRegistered_.IsNotNullOrEmpty() && (ClientRegistered_.Size == value.Size || value.Size.IsEmpty) && value.Frames.Length > 0)
                    value.Frames = (~ClientRegistered_.Frames).Convert<BitmapRegionSelector, BitmapRegionSelector>(brsx => brsx.CloneSmart());

                ClientRegistered_ = value;

                ClientRegistered_.BitmapType = BitmapTypes.Dose3D;
                ClientRegistered_.ReadOnly = true;

                UpdateBitmapManagedArray();

                if (ClientRegisteredChanged != null) ClientRegisteredChanged(this, EventArgs.Empty);
                if (ContentChanged != null) ContentChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler ClientRegisteredChanged;

        /// <summary>
        /// Works like the ClientRegistered setter, but types the map Pass00.
        /// </summary>
        public BitmapManaged ComparisonMap
        {
            get
            {
                return ComparisonMap_;
            }
            set
            {
                if (value == null)
                {
                    if (Reference.IsNotNullOrEmpty())
                        value = BitmapManaged.New(Reference.Size, Reference.Resolution);
                    else
                        value = BitmapManaged.New();
                    value.Name = txt_ComparisonMap_Name;
                }
                else if (value.Name.IsNullOrTrimmedEmpty()) value.Name = txt_ComparisonMap_Name;

                // Frames are cloned from ClientRegistered_, not from the old comparison map, so
                // the comparison map takes the registered map's region layout.
                if (ClientRegistered_.IsNotNullOrEmpty() && (ClientRegistered_.Size == value.Size || value.Size.IsEmpty) && value.Frames.Length > 0)
                    value.Frames = (~ClientRegistered_.Frames).Convert<BitmapRegionSelector, BitmapRegionSelector>(brsx => brsx.CloneSmart());

                ComparisonMap_ = value;

                ComparisonMap_.BitmapType = BitmapTypes.Pass00;
                ComparisonMap_.ReadOnly = true;

                UpdateBitmapManagedArray();

                if (ComparisonMapChanged != null) ComparisonMapChanged(this, EventArgs.Empty);
                if (ContentChanged != null) ContentChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler ComparisonMapChanged;

        /// <summary>
        /// Setting the same mapping again returns early without raising events.
        /// </summary>
        public IBitmapComparerMapping BitmapComparerMapping
        {
            get
            {
                return BitmapComparerMapping_;
            }
            set
            {
                if (value.SameAs(BitmapComparerMapping_)) return;

                BitmapComparerMapping_ = value;

                if (BitmapComparerMappingChanged != null) BitmapComparerMappingChanged(this, EventArgs.Empty);
                if (ContentChanged != null) ContentChanged(this, EventArgs.Empty);
             }
        }
        public event EventHandler BitmapComparerMappingChanged;

        /// <summary>
        /// SynchronousOnly is ignored; the rebuild always runs at once through the dependence
        /// handler.
        /// </summary>
        public void RebuiltContent(bool SynchronousOnly)
        {
            this_DependenceSomethingChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Changing the index reloads Client_ from the newly selected dose map and empties the
        /// derived maps; out-of-range values are stored as given.
        /// </summary>
        public int Client_DependencyIndex
        {
            get
            {
                return Client_DependencyIndex_;
            }
            set
            {
                if (value == Client_DependencyIndex) return;
                Client_DependencyIndex_ = value;

                this_DependenceSomethingChanged(this, EventArgs.Empty);

                if (Client_DependencyIndex_Changed != null) Client_DependencyIndex_Changed(this, EventArgs.Empty);
                if (ContentChanged != null) ContentChanged(this, EventArgs.Empty);
            }
        }
        public event EventHandler Client_DependencyIndex_Changed;

        /// <summary>
        /// Clamps the stored index to the Dose array. With 3 doses, index 5 gives Min(2) then
        /// Max(0) = 2 and index -1 gives 0; with no doses, Min(-1) then Max(0) gives 0. Returns 0
        /// unless exactly one dependence is found.
        /// </summary>
        public int Client_DependencyIndex_Effective
        {
            get
            {
                TreatmentDependence[] tds1 = Dependence_Find(typeof(ITreatmentObject_DoseDistribution), true);
                if (tds1.LengthSafe() == 1)
                {
                    ITreatmentObject_DoseDistribution totod = tds1[0].Obj as ITreatmentObject_DoseDistribution;
                    BitmapManaged[] Doses = totod.Dose;
                    return Client_DependencyIndex.Min(Doses.LengthSafe() - 1).Max(0);
                }
                else return 0;
            }
        }

        /// <summary>
        /// Always taken from the first dose map of the dependence, not from the selected one; null
        /// when there is no single dependence or no dose.
        /// </summary>
        public RegistrationTemplate RegistrationTemplate
        {
            get
            {
                TreatmentDependence[] tds1 = Dependence_Find(typeof(ITreatmentObject_DoseDistribution), true);
                if (tds1.Length == 1)
                {
                    ITreatmentObject_DoseDistribution totod = tds1[0].Obj as ITreatmentObject_DoseDistribution;
                    BitmapManaged[] Doses = totod.Dose;
                    if (Doses != null && Doses.Length >= 1)
                        return Doses[0].RegistrationTemplate;
                }
                return null;
            }
        }
        /// <summary>
        /// Builds a "Dose map options" submenu (unit warning toggle, rotation and flip) and a
        /// fiducial pattern submenu. An exception is reported, and the items built up to that point
        /// are still returned.
        /// </summary>
        public ToolStripItem[] ContextMenuStripItems(ToolStripItem sender)
        {
            List<ToolStripItem> tsiL = new List<ToolStripItem>();
            // Read once here; the property walks the dependence on every access.
            RegistrationTemplate RegistrationTemplate = this.RegistrationTemplate;

            try
            {
                ToolStripMenuItem tsmi_DoseMapOptions = BaseControl.ToolStripMenuItemNew(Icons.PreDef.Settings1.ToBitmap(ToolStripMenuItemIconSize).Overlay(Icons.PreDef.OverlayRadiation.ToBitmap(ToolStripMenuItemIconSize)), "Dose map options");
                tsiL.Add(tsmi_DoseMapOptions);
                {
                    {
                        // Toggles a static flag, so the setting applies to every instance.
                        tsmi_DoseMapOptions.DropDownItems.Add(BaseControl.ToolStripMenuItemNew("Warn on incorrect color channel unit", (ss, ee) => WarnOnReferenceUnitMismatch = !WarnOnReferenceUnitMismatch, WarnOnReferenceUnitMismatch));

                    }
                    AddMenuItem_RotationFlip(tsmi_DoseMapOptions.DropDownItems);
                }
                {
                    // The icon is tinted red whenever an automatic assignment mode other than
                    // Never is active.
                    Image iFloat = Icons.PreDef.Fiducials.ToBitmapOverlay(ToolStripMenuItemIconSize, 0.8f, ContentAlignment.TopRight).Overlay(Icons.PreDef.New1Blue.ToBitmap(ToolStripMenuItemIconSize)
                        .TransformHue(Color.Blue, RegistrationFiducialPatternAssignmentMode == RegistrationFiducialPatternAssignmentModes.Never ? Color.Blue : Color.Red), 0.5f, ContentAlignment.BottomLeft);
                    string Float_ToolTipText = "Assign attached fiducial pattern to plan";

                    // One checked item per mode. Picking one sets the static mode for all
                    // instances and applies it to this plan at once.
                    ToolStripMenuItem[] AutoMenus = (Enum.GetValues(typeof(RegistrationFiducialPatternAssignmentModes)) as RegistrationFiducialPatternAssignmentModes[]).Convert(rfpamx => BaseControl.ToolStripMenuItemNew(rfpamx.DisplayName(),
                        (ss, ee) =>
                        {
                            RegistrationFiducialPatternAssignmentMode = rfpamx;
                            UpdateRegistrationFiducialPatternAssignment();
                        },
                        RegistrationFiducialPatternAssignmentMode == rfpamx, true,
                        rfpamx.Description()
                        )
                    );
                    ToolStripMenuItem tsmi_Float = BaseControl.ToolStripMenuItemNew(iFloat, Float_ToolTipText, AutoMenus);
                    tsmi_Float.ToolTipText = "Assign fiducial pattern to plan or select auto assign modeto copy fiducial pattern attached to the registration template of the dose map.";

                    tsiL.Add(tsmi_Float);
                    // j inserts the "assign now" item and its separator at the top, above the mode
                    // items.
                    int j = 0;
                    {
                        tsmi_Float.DropDownItems.Insert(j++, BaseControl.ToolStripMenuItemNew(
                           Icons.PreDef.Fiducials.ToBitmapOverlay(ToolStripMenuItemIconSize, 0.8f, ContentAlignment.TopRight).Overlay(
                                Icons.PreDef.New1Blue.ToBitmap(ToolStripMenuItemIconSize), 0.5f, ContentAlignment.BottomLeft),
                            "Assign fiducial pattern to plan now",
                            (ss, ee) => UpdateRegistrationFiducialPatternAssignment(RegistrationFiducialPatternAssignmentModes.Always), false,
                           Reference != null && RegistrationTemplate != null && RegistrationTemplate.RegistrationFiducialPattern != null,
                           "Assign fiducial pattern attached to the registration template of the dose map now.\n\n" +
                           "Registration template of dose map: " + (RegistrationTemplate != null? RegistrationTemplate.ToString(): "N/A")));

                        tsmi_Float.DropDownItems.SeparatorAdd(j++);
                    }

                    // Each known pattern is assigned with AxisUnitModes.InPlane through
                    // AssignRegistrationFiducialPattern, whatever the automatic mode is.
                    if (RegistrationFiducialPattern.KnownPattern.Length > 0)
                    {
                        tsmi_Float.DropDownItems.SeparatorAdd();
                        RegistrationFiducialPattern.KnownPattern.Objects.Convert(rfpx => BaseControl.ToolStripMenuItemNew(rfpx.Icon.ToBitmap(ToolStripMenuItemIconSize), rfpx.Name,
                            (ss, ee) => { AssignRegistrationFiducialPattern(rfpx, AxisUnitModes.InPlane); }, false, Reference != null, "Fiducial pattern: " + rfpx)
                        ).AddTo(tsmi_Float);
                    }

                    // The cast is applied to the dependence entry itself, not to its Obj.
                    TreatmentDependence[] tds1 = Dependence_Find(typeof(ITreatmentObject_DoseDistribution), true);
                    IRegistrationTemplateRef rtr = tds1.Length == 1 ? tds1[0] as IRegistrationTemplateRef : null;

                    // Works in the opposite direction: builds a pattern from the plan's fiducials
                    // and replaces the template's pattern. The item is enabled only when the plan
                    // has Fiducial-type points.
                    if (Reference != null && rtr != null && rtr.RegistrationTemplate != null)
                    {
                        tsmi_Float.DropDownItems.SeparatorAdd();

                        tsmi_Float.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(
                            Icons.PreDef.Fiducials.ToBitmapOverlay(ToolStripMenuItemIconSize, 0.8f, ContentAlignment.TopRight).Overlay(
                                Icons.PreDef.Undo.ToBitmap(ToolStripMenuItemIconSize), 0.5f, ContentAlignment.BottomLeft),
                            "Attach plan fiducial pattern to registration template",
                            (ss, ee) =>
                            {
                                RegistrationFiducialPattern RegistrationFiducialPattern = new RegistrationFiducialPattern(Reference_);
                                rtr.RegistrationTemplate.RegistrationFiducialPattern = RegistrationFiducialPattern;
                                // For 3 fiducials the status reads "Pattern with 3 fiducials
                                // assigned to ..."; for 1 it reads "1 fiducial".
                                ProgressStatusRequest("Pattern with " + RegistrationFiducialPattern.Fiducials.LengthSafe().ToString() +
                                    " fiducial" + "s".If(RegistrationFiducialPattern.Fiducials.LengthSafe() > 1) + " assigned to '" + RegistrationTemplate.Name + "'.");
                            }, false,
                            (~Reference.Fiducials).Filter(BitmapPointSelector.PointTypes.Fiducial).LengthSafe() > 0,
                            "Attaches plan fiducial pattern to the registration template of the dose map." +
                            (RegistrationTemplate.RegistrationFiducialPattern != null ? "\n!Overrites current data!" : string.Empty) +
                            "\n\nRegistration template of dose map: " + RegistrationTemplate.Name + "\nAttached fiducial pattern: " + (rtr.RegistrationTemplate.RegistrationFiducialPattern != null ? rtr.RegistrationTemplate.RegistrationFiducialPattern.ToString() : "N/A")
                            ));
                    }
                }
            }
            catch (Exception exc)
            {
                ExceptionRequest("TreatmentObject_DoseFromFilm.TreatmentObject_DoseToPlanComparison: Exception generating tool strip menu items.", exc);
            }
            return tsiL.ToArray();
        }


        /// <summary>
        /// pos -1 is clamped to 0, so the items go to the top of the collection.
        /// </summary>
        public int AddMenuItem_OpenPlan(ToolStripItemCollection tsic)
        {
            return AddMenuItem_OpenPlan(tsic, -1);
        }

        /// <summary>
        /// Appends, after a separator if tsic holds items already, one item per dose map rotation,
        /// a separator and one item per flip; each changes one of the two through
        /// DoseMapRotateFlipAssign and keeps the other. Returns the number of items added.
        /// </summary>
        public int AddMenuItem_RotationFlip(ToolStripItemCollection tsic)
        {
            int tsic_Count_Start = tsic.Count;
            tsic.SeparatorAddIfNonEmpty();
            (Enum.GetValues(typeof(RotateType)) as RotateType[]).Iterate(rtx => tsic.Add(BaseControl.ToolStripMenuItemNew("Rotate " + (int)rtx + "°",
                (ss, ee) => DoseMapRotateFlipAssign(rtx, DoseMapFlip), DoseMapRotate == rtx)));
            tsic.SeparatorAdd();
            (Enum.GetValues(typeof(FlipType)) as FlipType[]).Iterate(ftx => tsic.Add(BaseControl.ToolStripMenuItemNew(ftx == FlipType.None ? "No flip" : "Flip " + ftx.ToString().ToLower(),
                (ss, ee) => DoseMapRotateFlipAssign(DoseMapRotate, ftx), DoseMapFlip == ftx)));
            return tsic.Count - tsic_Count_Start;
        }

        /// <summary>
        /// Inserts a recent-plans submenu (only when there is history) and then "Open treatment
        /// plan" at pos. Returns how many items were added so callers can move their insert
        /// position forward.
        /// </summary>
        public int AddMenuItem_OpenPlan(ToolStripItemCollection tsic, int pos)
        {
            int tsic_Count_Start = tsic.Count;

            // Keeps pos inside the collection, e.g. -1 becomes 0, and 10 with 4 items becomes 4.
            pos = pos.Max(0).Min(tsic.Count);
            // A recent file at index ix takes its icon and reader name from
            // DosePlanTypeHistory[ix], and ReadFromFile(ix, ...) reads it again.
            string[] fls = DosePlanReaderTypes.DosePlanFileHistory;
            Type[] DosePlanTypeHistory = DosePlanReaderTypes.DosePlanTypeHistory;

            if (fls.Length > 0) tsic.Insert(pos++, BaseControl.ToolStripMenuItemNew(
                "Recent treatment plans", fls.Convert((sx, ix) =>
                    BaseControl.ToolStripMenuItemNew(DosePlanTypeHistory[ix].DisplayIcon().ToBitmap(ToolStripMenuItemIconSize),
                        Path.GetFileName(sx), (ss, ee) =>
                        {
                            try
                            {
                                BitmapManaged bm = DosePlanReaderTypes.ReadFromFile(ix, this);
                                if (bm.IsNotNullOrEmpty())
                                {
                                    // The plan is filled in place, keeping its name and taking the
                                    // file's Uri, so the Reference setter and its resets do not
                                    // run.
                                    string NameOld = Reference.Name;
                                    Reference.Uri = bm.Uri;
                                    Reference.AssignFrom(bm);
                                    Reference.Name = NameOld;
                                    ProgressStatusRequest("'" + bm.Name + "' plan loaded ('" + DosePlanTypeHistory[ix].DisplayName() + "') from " + sx + ", size = " + Reference.Size.ToLength(bm.Resolution).ToString() + ".");
                                }
                                else
                                {
                                    ExceptionRequest("'" + DosePlanTypeHistory[ix].DisplayName() + "' plan not read.");
                                }
                            }
                            catch (Exception exc)
                            {
                                ExceptionRequest("Exception reading treatment plan using '" + DosePlanTypeHistory[ix].DisplayName() + "' reader.", exc);
                            }
                        }, false, true, DosePlanTypeHistory[ix].DisplayName() + " - " + sx
                ))
            ));

            // content for OpenTreatmentPlanMethod see below

            ToolStripMenuItem tsmi_OpenPlan = BaseControl.ToolStripMenuItemNew(Icons.PreDef.FolderOpenRadiation.ToBitmap(ToolStripMenuItemIconSize),
                "Open treatment plan", OpenTreatmentPlanMethod
            );

            // One submenu item per registered reader type, plus a separator and reader type
            // management.
            if (DosePlanReaderPreselectionMenu)
            {
                DosePlanReaderTypes.Types.Convert(ntwox => ntwox.Type).Convert(tx => BaseControl.ToolStripMenuItemNew(tx.DisplayIcon().ToBitmap(ToolStripMenuItemIconSize), tx.DisplayName(),
                    delegate (object sss, EventArgs eee)
                    {
                        try
                        {
                            BitmapManaged bm = DosePlanReaderTypes.ReadFromFile(tx, this);
                            if (bm.IsNotNullOrEmpty())
                            {
                                string NameOld = Reference.Name;
                                Reference.Uri = bm.Uri;
                                Reference.AssignFrom(bm);
                                Reference.Name = NameOld;
                                ProgressStatusRequest("'" + bm.Name + "' plan loaded ('" + tx.DisplayName() + "'), size = " + bm.Size.ToLength(bm.Resolution).ToString() + ".");
                            }
                            else
                            {
                                ExceptionRequest("'" + tx.DisplayName() + "' plan not read.");
                            }
                        }
                        catch (Exception exc)
                        {
                            ExceptionRequest("Exception reading treatment plan using '" + tx.DisplayName() + "' reader.", exc);
                        }
                    }, false, true,
                    tx.Description().DefaultIfEmpty(tx.DisplayName() + " reader format.") + "\n\nFile extensions: '" + FileExtensionAttribute.GetExtensions(tx).Concat("', '") + "'"
                )).AddTo(tsmi_OpenPlan.DropDownItems);

                // The separator is added only if reader items were added before it.
                tsmi_OpenPlan.DropDownItems.SeparatorAddIfNonEmpty();

                tsmi_OpenPlan.DropDownItems.Add(BaseControl.ToolStripMenuItemNew(Icons.PreDef.DoseReader.ToBitmap(ToolStripMenuItemIconSize), "Reader type management",
                    (ss, ee) => DosePlanReaderTypes.TypeDialogEdit(null)));

            }

            // The open item goes after the recent-plans submenu.
            tsic.Insert(pos++, tsmi_OpenPlan);

            return tsic.Count - tsic_Count_Start;
        }


        /// <summary>
        /// Does nothing when the preselection menu is on, because the item then only opens its
        /// reader submenu. Otherwise it reads a plan through the file dialog and fills the current
        /// plan in place.
        /// </summary>
        public void OpenTreatmentPlanMethod(object ss, EventArgs ee)
        {
                if (DosePlanReaderPreselectionMenu) return;
 
                try
                {
                    BitmapManaged bm = DosePlanReaderTypes.ReadFromFile(this);
                    bm.BitmapType = BitmapTypes.Dose3DMC;
                    if (bm.IsNotNullOrEmpty())
                    {
                        string NameOld = Reference.Name;
                        Reference.Uri = bm.Uri;
                        Reference.AssignFrom(bm);
                        Reference.Name = NameOld;
                        // The status names the reader last chosen in the file dialog.
                        ProgressStatusRequest("'" + bm.Name + "' plan loaded ('" + DosePlanReaderTypes.DosePlanFileSelectionDialog_LasetSelected.DisplayName() + "'), size = " + bm.Size.ToLength(bm.Resolution).ToString() + ".");
                    }
                    else
                    {
                        ExceptionRequest("Plan data not read.");
                    }
                }
                catch (Exception exc)
                {
                    ExceptionRequest("Exception reading treatment plan.", exc);
                }                    
        }

        /// <summary>
        /// One item per dose map of the single dependence, labelled 1-based: index 0 becomes "1 -
        /// Name", with "(empty)" for an empty map and "N/A" for null. The check mark compares the
        /// raw stored index, so an out-of-range index leaves every item unchecked.
        /// </summary>
        public int AddMenuItem_Client_DependencyIndex(ToolStripItemCollection tsic, int pos)
        {
            int tsic_Count_Start = tsic.Count;

            pos = pos.Max(0).Min(tsic.Count);

            TreatmentDependence[] tds1 = Dependence_Find(typeof(ITreatmentObject_DoseDistribution), true);
            if (tds1.LengthSafe() == 1)
            {
                ITreatmentObject_DoseDistribution totod = tds1[0].Obj as ITreatmentObject_DoseDistribution;
                BitmapManaged[] Doses = totod.Dose;
                if (Doses.LengthSafe() > 0)
                    tsic.Insert(pos++, BaseControl.ToolStripMenuItemNew(
                        Icons.PreDef.FolderOpenRadiation.ToBitmap(ToolStripMenuItemIconSize), "Dose map selected", new int[Doses.Length].Assign(ix => ix).Convert(ix => BaseControl.ToolStripMenuItemNew(
                            (ix + 1) + " - " + (Doses[ix] != null ? Doses[ix].Name.CapitalizeFirst() + (Doses[ix].IsEmpty ? " (empty)" : string.Empty) : "N/A"), (ss, ee) => Client_DependencyIndex = ix, (Client_DependencyIndex == ix)))));
            }
            return tsic.Count - tsic_Count_Start;
        }

        /// <summary>
        /// Puts "Rebuilt data" at the top, which runs the same rebuild as a dependence change.
        /// </summary>
        public override void TreatmentObject_ContextMenuStrip_Opening(object sender, CancelEventArgs args)
        {
            ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;

            int pos = 0;
           tsic.Insert(pos++, BaseControl.ToolStripMenuItemNew(Icons.PreDef.New1Blue.ToBitmap(ToolStripMenuItemIconSize),
                "Rebuilt data", this_DependenceSomethingChanged)
            );
        }

        /// <summary>
        /// Plan-type bitmaps get the open-plan items, and Dose3D bitmaps or the dose map get dose
        /// selection; pos moves forward so the second group follows the first.
        /// </summary>
        public override void TreatmentObject_BitmapManaged_ContextMenuStrip_Opening(object sender, CancelEventArgsWithObject<BitmapManaged> args)
        {
            ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;

            int pos = 0;

            if (args.Object.BitmapType == BitmapTypes.Dose3DMC || args.Object == Reference_)
            {
                pos += AddMenuItem_OpenPlan(tsic, pos);
            }

            // ClientRegistered_ is also typed Dose3D, so it gets dose selection too; reading
            // Client may fill Client_ first.
            if (args.Object.BitmapType == BitmapTypes.Dose3D|| args.Object == Client)
            {
                pos += AddMenuItem_Client_DependencyIndex(tsic, pos);
            }
        }

   
        

        /// <summary>
        /// Takes the selected dose, clamped like Client_DependencyIndex_Effective, and applies
        /// DoseMapRotateFlip when it holds data. An empty or null dose is returned as it is.
        /// Without a single dependence or any dose, it falls back to ClientEmpty().
        /// </summary>
        BitmapManaged ClientRotatedFlipped()
        {
            TreatmentDependence[] tds1 = Dependence_Find(typeof(ITreatmentObject_DoseDistribution), true);
            if (tds1.Length == 1)
            {
                ITreatmentObject_DoseDistribution totod = tds1[0].Obj as ITreatmentObject_DoseDistribution;
                BitmapManaged[] Doses = totod.Dose;

                if (Doses != null && Doses.Length >= 1)
                {
                    BitmapManaged Client = Doses[Client_DependencyIndex.Min(Doses.Length - 1).Max(0)];
                    return Client.IsNotNullOrEmpty() ? Client.BitmapManagedRotateFlip(DoseMapRotateFlip) : Client;
                }
            }
            return ClientEmpty();
        }

        /// <summary>
        /// Builds ClientEmpty_ on first use, sized and resolved like the plan (default size if
        /// there is none) and named txt_Client_Name.
        /// </summary>
        BitmapManaged ClientEmpty()
        {
            if (ClientEmpty_ == null)
            {
                ClientEmpty_ = Reference_ != null ? BitmapManaged.New(Reference_.Size, Reference_.Resolution) : BitmapManaged.New();
                ClientEmpty_.Name = txt_Client_Name;
            }

            return Client_;
        }

        /// <summary>
        /// Combines both stored values into one System.Drawing.RotateFlipType for
        /// BitmapManagedRotateFlip.
        /// </summary>
        public RotateFlipType DoseMapRotateFlip
        {
            get
            {
                return DoseMapRotate_.ToRotateFlipType(DoseMapFlip_);
            }
        }
        public RotateType DoseMapRotate
        {
            get
            {
                return DoseMapRotate_;
            }
        }
        public FlipType DoseMapFlip
        {
            get
            {
                return DoseMapFlip_;
            }
        }
        /// <summary>
        /// Values not defined in their enum become None, e.g. (FlipType)99 becomes FlipType.None.
        /// An unchanged pair returns without events. DoseMapRotateFlipChanged is raised before the
        /// rebuild, so its handlers still see the old Client_ content.
        /// </summary>
        public void DoseMapRotateFlipAssign(RotateType RotateType, FlipType FlipType)
        {
            if (!Enum.IsDefined(typeof(RotateType), RotateType))
                RotateType = RotateType.None;

            if (!Enum.IsDefined(typeof(FlipType), FlipType))
                FlipType = FlipType.None;

            if (DoseMapRotate_ == RotateType && DoseMapFlip_ == FlipType) return;

            DoseMapRotate_ = RotateType;
            DoseMapFlip_ = FlipType;

            if (DoseMapRotateFlipChanged != null) DoseMapRotateFlipChanged(this, EventArgs.Empty);

            this_DependenceSomethingChanged(this, EventArgs.Empty);
        }

        public event EventHandler DoseMapRotateFlipChanged;

        /// <summary>
        /// Loads the current placeholder content into Client_ under read-only protection and gives
        /// it the default dose map name.
        /// </summary>
        void ClientReset()
        {
            Client_.ReadOnly = false;
            Client_.AssignFrom(ClientEmpty());
            Client_.ReadOnly = true;
            Client_.Name = txt_Client_Name;
        }

        /// <summary>
        /// The plan is expected to carry this unit on at least one color channel;
        /// Reference_ImageContextChanged warns otherwise.
        /// </summary>
        static IUnitId TargetUnitIdDefault = UnitId.RadiationAbsorbedDose;
        public IUnitId TargetUnitId { get { return TargetUnitIdDefault; } }

        /// <summary>
        /// Static: "Always ignore" in the dialog and the menu toggle change it for every instance.
        /// </summary>
        static bool WarnOnReferenceUnitMismatch = true;

        /// <summary>
        /// Runs only when both plan and dose map hold data. For each channel of Color7 it compares
        /// the plan's unit with the registered map's unit and reports each mismatch as a status
        /// line. Missing image info compares as an empty unit array. Returns true if any channel
        /// differs.
        /// </summary>
        bool MessageUnitMismatch()
        {
            BitmapManaged Reference = this.Reference, Client = this.Client;
            bool e = false;

            if (Reference.IsNotNullOrEmpty() && Client.IsNotNullOrEmpty())
            {
                ArrayOfAnyType<ColorChannel, IUnitId> uifReference = Reference.IsNotNullOrEmpty() && Reference.ImageContext.ImageInfo.IsNotNullAndValid() ? Reference.ImageContext.ImageInfo.UnitId : new ArrayOfAnyType<ColorChannel, IUnitId>();
                ArrayOfAnyType<ColorChannel, IUnitId> uifClientRegistered = ClientRegistered.IsNotNullOrEmpty() && ClientRegistered.ImageContext.ImageInfo.IsNotNullAndValid() ? ClientRegistered.ImageContext.ImageInfo.UnitId : new ArrayOfAnyType<ColorChannel, IUnitId>();

                ColorChannel[] cs = ColorsRGB.Color7.ToColorChannels();
                for (int i = 0; i < cs.Length; i++)
                {
                    if (uifReference[cs[i]].CompareTo(uifClientRegistered[cs[i]]) != 0)
                    {
                        ProgressStatusRequest(Name + "(" + GetType().Name + "): " + cs[i].DisplayName().CapitalizeFirst() + " channel unit mismatch" + ", " + Reference.Name + " unit = " + (uifReference[cs[i]] != null ? uifReference[cs[i]].Name : "N/A") + ", " + Client.Name + " unit = " + (uifClientRegistered[cs[i]] != null ? uifClientRegistered[cs[i]].Name : "N/A") + ".");
                        e = true;
                    }
                }
            }
            return e;
        }

        /// <summary>
        /// Republishes the four maps in a fixed order (plan, dose map, registered, comparison) and
        /// rechecks units each time; derived classes may override.
        /// </summary>
        protected virtual void UpdateBitmapManagedArray()
        {
            MessageUnitMismatch();
            BitmapManagedArray = new BitmapManaged[] { Reference_, Client_, ClientRegistered_, ComparisonMap_ };
        }

        /// <summary>
        /// Clears pixel data in place and keeps the instances, so BitmapManagedArray still points
        /// at them; maps already empty are skipped.
        /// </summary>
        void ClearClientRegisteredAndComparisonMap()
        {
            if (ClientRegistered_.IsNotNullOrEmpty())
            {
                ClientRegistered_.ReadOnly = false;
                ClientRegistered_.BitmapClear();
                ClientRegistered_.ReadOnly = true;
            }

            if (ComparisonMap_.IsNotNullOrEmpty())
            {
                ComparisonMap_.ReadOnly = false;
                ComparisonMap_.BitmapClear();
                ComparisonMap_.ReadOnly = true;
            }
        }

        void UpdateRegistrationFiducialPatternAssignment()
        {
            UpdateRegistrationFiducialPatternAssignment(RegistrationFiducialPatternAssignmentMode);
        }
        /// <summary>
        /// Copies the template's fiducial pattern onto the plan, moved so the pattern's isocenter
        /// lands on the plan's isocenter. It returns early when there is no template, plan or
        /// pattern, or while loading.
        /// </summary>
        void UpdateRegistrationFiducialPatternAssignment(RegistrationFiducialPatternAssignmentModes RegistrationFiducialPatternAssignmentMode)
        {
            if (UpdateRegistrationFiducialPatternAssignmentActive) return;
            UpdateRegistrationFiducialPatternAssignmentActive = true;
            try
            {
                RegistrationTemplate RegistrationTemplate = this.RegistrationTemplate;
                if (RegistrationTemplate == null || Reference_ == null || RegistrationTemplate.RegistrationFiducialPattern == null || SetObjectDataActive) return;

                RegistrationFiducialPattern RegistrationFiducialPattern = RegistrationTemplate.RegistrationFiducialPattern;

                // The plan's current fiducials of the pattern's types, and their float subset,
                // decide whether the mode allows copying.
                BitmapPointSelector[] RegistrationFiducialPattern_Fiducials_New = RegistrationFiducialPattern.FiducialsValidatedTypes(~Reference_.Fiducials);
                BitmapPointSelector[] RegistrationFiducialPattern_Fiducials_New_Float = RegistrationFiducialPattern_Fiducials_New.Filter(bpsx => bpsx.PointType == BitmapPointSelector.PointTypes.Float);
                BitmapPointSelector PlanIsocenter = (~Reference_.Fiducials).First(bpsx => bpsx.PointType == BitmapPointSelector.PointTypes.Isocenter);

                // The pattern's points are cloned, so moving them below leaves the template's own
                // pattern unchanged.
                BitmapPointSelector[] RegistrationFiducialPattern_Fiducials_Old = RegistrationFiducialPattern.FiducialsValidatedTypes((~RegistrationFiducialPattern.Fiducials).CloneArray());
                BitmapPointSelector RegistrationFiducialPattern_Isocenter_Old = RegistrationFiducialPattern.FiducialIsocenter;

                // Example for PlansWithInproperFiducialNumber: the plan has 4 typed fiducials and
                // the pattern has 4, so it returns. The plan has 2 against 4 and 2 floats against
                // 3 orientation points, so the copy goes ahead.
                switch (RegistrationFiducialPatternAssignmentMode)
                {
                    case RegistrationFiducialPatternAssignmentModes.Always:
                        break;
                    case RegistrationFiducialPatternAssignmentModes.PlansWithoutFiducialsOnly:
                        if (RegistrationFiducialPattern_Fiducials_New.LengthSafe() > 0) return;
                        break;
                    case RegistrationFiducialPatternAssignmentModes.PlansWithInproperFiducialNumber:
                        if (RegistrationFiducialPattern_Fiducials_New.LengthSafe() == RegistrationFiducialPattern_Fiducials_Old.LengthSafe()
                            || RegistrationFiducialPattern_Fiducials_New_Float.LengthSafe() == RegistrationFiducialPattern.FiducialsOrientation.LengthSafe()) return;
                        break;
                    case RegistrationFiducialPatternAssignmentModes.Never:
                    default:
                        return;
                }


                AxisUnitModes AxisUnitMode = RegistrationTemplate.RegionTemplateAxisUnitMode;

                // Pattern points are converted from pixels of the pattern's bitmap (its dpi and
                // size) to axis units, so they can be compared with the plan's geometry.
                PointF[] RegistrationFiducials_Point_Float_iso = RegistrationFiducialPattern_Fiducials_Old.Convert(bpsx => bpsx.Point);
                PointF[] RegistrationFiducials_Point_Float_au = RegistrationFiducials_Point_Float_iso.Convert(px => px.ToAxisUnit(AxisUnitMode, RegistrationFiducialPattern.BitmapResolution_dpi, RegistrationFiducialPattern.BitmapSize.ToRectangle()));
                PointF RegistrationFiducial_Isocenter_Point_Float_iso = RegistrationFiducialPattern_Isocenter_Old != null ? RegistrationFiducialPattern_Isocenter_Old.Point : PointF.Empty;
                PointF RegistrationFiducial_Isocenter_Point_Float_au = RegistrationFiducial_Isocenter_Point_Float_iso.ToAxisUnit(AxisUnitMode, RegistrationFiducialPattern.BitmapResolution_dpi, RegistrationFiducialPattern.BitmapSize.ToRectangle());

                PointF PlanIsocenter_Point_Float = PlanIsocenter != null ? PlanIsocenter.Point : PointF.Empty;
                PointF PlanIsocenter_Point_Float_au = PlanIsocenter_Point_Float.ToAxisUnit(AxisUnitMode, Reference_.Resolution, Reference_.Size.ToRectangle());

                // Example: plan isocenter at (10, 5) and pattern isocenter at (2, 1) in axis units
                // give an offset of (8, 4), which moves every pattern point by (8, 4). If either
                // isocenter is missing the offset is zero.
                PointF Offset_au =
                     PlanIsocenter != null && RegistrationFiducialPattern.FiducialIsocenter != null ?
                        PlanIsocenter_Point_Float_au.Subtract(RegistrationFiducial_Isocenter_Point_Float_au)
                        : PointF.Empty;

                PointF[] RegistrationFiducials_Point_Float_au_off = RegistrationFiducials_Point_Float_au.Convert(px => px.Add(Offset_au));
                // The shifted points go back to pixels of the plan, using its resolution and size.
                PointF[] RegistrationFiducials_Point_PixNew = RegistrationFiducials_Point_Float_au_off.Convert(px => px.ToPixelFromAxisUnit(AxisUnitMode, Reference_.Resolution, Reference_.Size.ToRectangle()));

                RegistrationFiducialPattern_Fiducials_Old.Iterate((bpsx, ix) => bpsx.Point = RegistrationFiducials_Point_PixNew[ix]);
                // The plan's fiducials are replaced by the moved pattern points with the plan's
                // own isocenter appended.
                Reference_.Fiducials = RegistrationFiducialPattern_Fiducials_Old.Append(PlanIsocenter);
            }
            catch (Exception exc)
            {
                ExceptionRequest(GetType().Name + ".UpdateRegistrationFiducialPatternAssignment: Exception assigning fiducial pattern.", exc);
            }
            finally 
            {
                UpdateRegistrationFiducialPatternAssignmentActive = false;
            }
        }
        /// <summary>
        /// Same transform as UpdateRegistrationFiducialPatternAssignment, but for a pattern chosen
        /// from the menu, without a mode check or guard. The plan's isocenter is appended only when
        /// the pattern has no isocenter point.
        /// </summary>
        void AssignRegistrationFiducialPattern(RegistrationFiducialPattern RegistrationFiducialPattern, AxisUnitModes AxisUnitMode)
        {
            try
            {
                BitmapPointSelector[] ReferenceFiducials_Old = RegistrationFiducialPattern.FiducialsValidatedTypes(~Reference_.Fiducials);
                BitmapPointSelector[] ReferenceFiducials_Old_Float = ReferenceFiducials_Old.Filter(bpsx => bpsx.PointType == BitmapPointSelector.PointTypes.Float);
                BitmapPointSelector PlanIsocenter = (~Reference_.Fiducials).First(bpsx => bpsx.PointType == BitmapPointSelector.PointTypes.Isocenter);

                BitmapPointSelector[] RegistrationFiducialPattern_Fiducials_Old = RegistrationFiducialPattern.FiducialsValidatedTypes((~RegistrationFiducialPattern.Fiducials).CloneArray());
                BitmapPointSelector RegistrationFiducialPattern_Isocenter_Old = RegistrationFiducialPattern.FiducialIsocenter;

                PointF[] RegistrationFiducials_Point_Float_iso = RegistrationFiducialPattern_Fiducials_Old.Convert(bpsx => bpsx.Point);
                PointF[] RegistrationFiducials_Point_Float_au = RegistrationFiducials_Point_Float_iso.Convert(px => px.ToAxisUnit(AxisUnitMode, RegistrationFiducialPattern.BitmapResolution_dpi, RegistrationFiducialPattern.BitmapSize.ToRectangle()));
                PointF RegistrationFiducial_Isocenter_Point_Float_iso = RegistrationFiducialPattern_Isocenter_Old.Point;
                PointF RegistrationFiducial_Isocenter_Point_Float_au = RegistrationFiducial_Isocenter_Point_Float_iso.ToAxisUnit(AxisUnitMode, RegistrationFiducialPattern.BitmapResolution_dpi, RegistrationFiducialPattern.BitmapSize.ToRectangle());

                PointF PlanIsocenter_Point_Float = PlanIsocenter != null ? PlanIsocenter.Point : PointF.Empty;
                PointF PlanIsocenter_Point_Float_au = PlanIsocenter_Point_Float.ToAxisUnit(AxisUnitMode, Reference_.Resolution, Reference_.Size.ToRectangle());

                PointF Offset_au =
                     PlanIsocenter != null && RegistrationFiducialPattern.FiducialIsocenter != null ?
                        PlanIsocenter_Point_Float_au.Subtract(RegistrationFiducial_Isocenter_Point_Float_au)
                        : PointF.Empty;

                PointF[] RegistrationFiducials_Point_Float_au_off = RegistrationFiducials_Point_Float_au.Convert(px => px.Add(Offset_au));
                PointF[] RegistrationFiducials_Point_PixNew = RegistrationFiducials_Point_Float_au_off.Convert(px => px.ToPixelFromAxisUnit(AxisUnitMode, Reference_.Resolution, Reference_.Size.ToRectangle()));

                RegistrationFiducialPattern_Fiducials_Old.Iterate((bpsx, ix) => bpsx.Point = RegistrationFiducials_Point_PixNew[ix]);

                if (RegistrationFiducialPattern_Fiducials_Old.Filter(BitmapPointSelector.PointTypes.Isocenter).LengthSafe() == 0)
                    RegistrationFiducialPattern_Fiducials_Old = RegistrationFiducialPattern_Fiducials_Old.Append(PlanIsocenter);
                
                Reference_.Fiducials = RegistrationFiducialPattern_Fiducials_Old;
            }
            catch (Exception exc)
            {
                ExceptionRequest(GetType().Name +".UpdateRegistrationFiducialPatternAssignment: Exception assigning fiducial pattern.", exc);
            }
        }


        /// <summary>
        /// Cloning goes through the copy constructor, which deep-copies the plan and registered map
        /// with CloneSmart.
        /// </summary>
        public override object Clone()
        {
            return new TreatmentObject_DoseToPlanComparison(this);
        }

        /// <summary>
        /// ReadOnly is lifted only to clear and reload the dose map and then restored.
        /// Registered and comparison maps are cleared because they were derived from the old dose
        /// map.
        /// </summary>
        void this_DependenceSomethingChanged(object sender, System.EventArgs e)
        {
            if (Client_ != null)
            {
                bool RO = Client_.ReadOnly;
                Client_.ReadOnly = false;
                Client_.BitmapClear();
                // Reloads from the dose currently selected and rotated, so a changed index,
                // orientation or dependence takes effect.
                Client_.AssignFrom(ClientRotatedFlipped());
                Client_.ReadOnly = RO;
            }
            DataChanged = true;
            // Derived maps were computed from the old dose map and are emptied in place.
            ClearClientRegisteredAndComparisonMap();
            // The registration template comes from the dependence's first dose, so a changed
            // dependence may bring a different pattern.
            UpdateRegistrationFiducialPatternAssignment();

            DataChanged = true;
            if (ClientChanged != null) ClientChanged(this, EventArgs.Empty);
            if (ContentChanged != null) ContentChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Guard for Reference_ImageContextChanged. The handler assigns Reference_.ImageContext
        /// itself, and any nested call returns at once.
        /// </summary>
        bool Reference_ImageContextChanged_Active = false;
        void Reference_ImageContextChanged(object sender, EventArgs e)
        {
            if (Reference_ImageContextChanged_Active) return;
            Reference_ImageContextChanged_Active = true;
            try
            {
                if (Reference_.IsNotNullOrEmpty())
                {
                    Reference_.BitmapType = BitmapTypes.Dose3DMC;
                    // The dialog edits a clone; the plan's image context is replaced only when
                    // Apply or OK is pressed.
                    ImageContext Reference_ImageContext = Reference_.ImageContext.CloneSmart();

                    if (Reference_ImageContext.ImageInfo.IsNotNullAndValid())
                    {
                        // Derived maps are emptied as soon as the plan has valid image info,
                        // because its units may have changed.
                        ClearClientRegisteredAndComparisonMap();

                        Guid TargetUnitId_Guid = TargetUnitId.Guid;
                        // Counts Color7 channels whose unit GUID matches the target unit; a count
                        // of 0 means no channel carries it, which triggers the message.
                        int TargetUnitIdCount = Reference_ImageContext.ImageInfo.UnitId.ToObjectArray(ColorsRGB.Color7.ToColorChannels()).Count(uix => uix.Guid == TargetUnitId_Guid);

                        if (TargetUnitIdCount == 0)
                        {
                            string txt = "None of the color channels of the plan '" + Reference_.Name + "' has a '" + TargetUnitId.Name + "' unit assigned.";
                            ProgressStatusRequest(txt);

                            // The dialog appears only when the warning is on and no load is
                            // running, so deserializing a plan never opens it.
                            if (WarnOnReferenceUnitMismatch && !SetObjectDataActive)
                            {
                                InputMultiButtonDialog dlg_UnitMismatch = new InputMultiButtonDialog(null,
                                    txt, new string[] { "Input dialog", "Ignore", "Always ignore" });
                                dlg_UnitMismatch.Text = "Plan unit mismatch";

                                // "Input dialog" sets OK so the image info editor opens next,
                                // "Ignore" just closes, and "Always ignore" turns the warning off
                                // for all instances.
                                dlg_UnitMismatch.InputMultiButtonWinCtrl.ButtonClick += delegate (object ss, EventArgs ee)
                                {
                                    string ButtonText = (ss as Button).Text;
                                    dlg_UnitMismatch.Close();
                                    switch (ButtonText)
                                    {
                                        case "Input dialog":
                                            dlg_UnitMismatch.DialogResult = DialogResult.OK;
                                            break;
                                        case "Always ignore":
                                            WarnOnReferenceUnitMismatch = false;
                                            break;
                                    }
                                };
                                FormCollection fc = System.Windows.Forms.Application.OpenForms;
                                if (fc.Count > 0)
                                {
                                    Form bmp = fc[0];
                                    dlg_UnitMismatch.CopyFrom(bmp);
                                    // Width is half the measured text width, but at least the
                                    // dialog's current width and a third of the main form's width;
                                    // e.g. text 900, dialog 400, form 1500 gives 500.
                                    dlg_UnitMismatch.Width = (BaseControl.Graphics.MeasureString(txt, dlg_UnitMismatch.Font).Width / 2f).Max(dlg_UnitMismatch.Width, bmp.Width / 3f).ToInt();
                                    dlg_UnitMismatch.CenterToForm(bmp);
                                }

                                if (dlg_UnitMismatch.ShowDialog() == DialogResult.OK)
                                {

                                    ImageInfoDialog dlg = BitmapManagedTool_BitmapInformation.ImageInfoDialog();
                                    dlg.ImageInfo = Reference_ImageContext.ImageInfo.CloneSmart();

                                    // Apply and OK both write a copy of the edited info into a
                                    // fresh copy of the plan's image context and assign it to the
                                    // plan.
                                    EventHandler eh = ((sss, eee) =>
                                    {
                                        ImageContext ic = Reference_ImageContext.CloneSmart();
                                        ic.ImageInfo = dlg.ImageInfo.CloneSmart();
                                        Reference_.ImageContext = ic;
                                    });

                                    dlg.InputWinCtrl.ButtonApply_Visisble = true;
                                    dlg.InputWinCtrl.ButtonApply_Click += eh;
                                    dlg.InputWinCtrl.ButtonOK_Click += eh;

                                    dlg.ImageInfoWinCtrl.UnitIdAvailable = TreatmentToolWinCtrl_ImageEditor.BitmapManagedImageInfoUnitIdAvailableDefault;

                                    dlg.Text = "'" + Name + " - " + Reference_.Name + "' image info";

                                    if (fc.Count > 0)
                                    {
                                        Form bm = fc[0];
                                        dlg.CopyFrom(bm);
                                        dlg.CenterToForm(bm);
                                    }
                                    try
                                    {
                                        dlg.ShowDialog();
                                    }
                                    catch (Exception exc)
                                    {
                                        ExceptionRequest(GetType().Name + ".Reference_ImageContextChanged: Exception editing image information.", exc);
                                    }
                                    finally
                                    {
                                        // Handlers are detached once the dialog closes, so the
                                        // dialog keeps no hold on this plan.
                                        dlg.InputWinCtrl.ButtonApply_Click -= eh;
                                        dlg.InputWinCtrl.ButtonOK_Click -= eh;
                                    }
                                }
                            }
                        }
                    }
                }
                // Set even when the plan is empty or its info is invalid, so any call marks the
                // object as changed.
                DataChanged = true;
            }
            catch (Exception exc)
            {
                ExceptionRequest("TreatmentObject_DoseFromFilm.Reference_ImageContextChanged: Exception verifying image information.", exc);
            }
            finally
            {
                Reference_ImageContextChanged_Active = false;
            }
        }
    }
}
