/*
 * Holds a picket-fence QA treatment object: a list of film-scan bitmaps plus one analysis record
 * per bitmap, matched by the bitmap's image Id. New scans enter through dialogs or the
 * recent-group history and pass through AddBitmapManagedArray into the FilmScan setter. That
 * setter rewires change handlers, renames the scans, rebuilds the inherited BitmapManagedArray and
 * drops analysis records whose bitmap is gone. A bitmap-change handler keeps one empty bitmap at
 * the end of the list, and the context menu offers open, duplicate-frame, reset and normalize
 * actions. Extension methods at the end map display modes to labels, icons and descriptions.
 */
#region Names

using Common = Basics;

#endregion

namespace FilmQaWinCtrl
{
	#region Usings


	using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.Design;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using FilmQaWinCtrl;
    using Basics;
    using BasicsWinCtrl;
	using Basics = Basics;




	#endregion


	[Description("Picket fence MLC analysis with respect to gantry angle, couch and collimator rotation axes.")]
    [DisplayName("MLC picket fence physics QA")]
    	[LicenseProvider(typeof(BaseLicenseProvider))]
	[TreatmentToolPreference(typeof(TreatmentToolWinCtrl_PicketFence))]
	public class TreatmentObject_PicketFence : TreatmentObject, ITreatmentObject_PicketFence
	{
		/// <summary>
		/// The value 1 is what GetObjectData writes and what SetObjectData compares against, so
		/// raise both together if the stored layout changes.
		/// </summary>
		private const int ClassVersion = 1;

		static public Icon Icon
		{
			get
			{
            	return Resources.Icons.PreDef.PicketFenceGray;
			}
		}

        private const string txt_Film_Name_Default = "Picket fence";
        /// <summary>
        /// Base text for scan names; the FilmScan setter appends " #" and a 1-based index, giving
        /// "Picket fence #1", "Picket fence #2", and so on.
        /// </summary>
        protected string txt_Film_Name = txt_Film_Name_Default;
        /// <summary>
        /// Backing array for the scans; the inherited BitmapManagedArray wraps this same array, so
        /// replace it only through the FilmScan setter or follow SetObjectData's disconnect,
        /// assign, connect, update sequence.
        /// </summary>
        private BitmapManaged[] FilmScan_;
        /// <summary>
        /// When true, every batch of added scans gets a trailing empty bitmap, and a list with no
        /// empty bitmap gets one appended on the next bitmap change.
        /// </summary>
        private bool AutoAddEmptyBitmap = true;
        /// <summary>
        /// Analysis records, at most one per bitmap Id, in no particular order; the public
        /// PicketFenceData property reorders them to match the bitmap array.
        /// </summary>
        private PicketFenceData[] PicketFenceData_ = new PicketFenceData[0];

		#region TreatmentObject_PicketFenceDoseMap-Constructors

		public TreatmentObject_PicketFence()
			: base()
		{
			// The license key returned for this type must equal the type's GUID string, otherwise
			// construction fails with an exception.
			if (
				(LicenseManager.Validate(typeof(TreatmentObject_PicketFence), this) as License).LicenseKey
				!= typeof(TreatmentObject_PicketFence).GUID.ToString()
				)
			{
                throw new Exception("License for '" + GetType().FullName + "' was not granted.");
			}
			if (Common.WorkerLicense.Valid<PhysicsQA_LicenseBlock>())
			{
				throw new Exception("License for '" + GetType().FullName + "' was not granted.");
			}
			Initialize();
		}

		public TreatmentObject_PicketFence(TreatmentObject_PicketFence From)
			: base(From)
		{
			// Initialize first installs a single empty scan, so the copy still has a valid array
			// when the source has no scans.
			Initialize();
            // Each scan is cloned, so edits to the copy's bitmaps leave the source's bitmaps
            // untouched.
            if (From.FilmScan_ != null) FilmScan = From.FilmScan_.Convert(bmx => bmx.CloneSmart<BitmapManaged>());
		}

		private void Initialize()
		{
			// Goes through the setter, which turns null into a one-element array holding a new
			// empty bitmap.
			FilmScan = null;
		}

		#endregion

		#region TreatmentObject_PicketFenceDoseMap-Serialization

		public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			// Keys are the prefix plus "_" plus a number; with prefix "PF" the base data goes
			// under "PF_1", and this class writes "PF_10", "PF_11" and "PF_12".
			prefix += "_";
			base.GetObjectData(prefix + 1.ToString(), info, context);
			info.AddValue(prefix + 10.ToString(), 1); // Class version
            info.AddValue(prefix + 11.ToString(), FilmScan_);
            info.AddValue(prefix + 12.ToString(), PicketFenceData_);
        }

        /// <summary>
        /// Reads the keys GetObjectData writes, using the same prefix scheme.
        /// </summary>
        public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
        {
            prefix += "_";
            base.SetObjectData(prefix + 1.ToString(), info, context);

            int classVersion = info.GetInt32(prefix + 10.ToString());

            // Handlers are unhooked from the current scans before the array is replaced, so the
            // old bitmaps stop calling back into this object.
            FilmScanDisconnect();
            // Unlike the FilmScan setter, this path does not rename scans, add an empty bitmap or
            // raise FilmScanChanged.
            FilmScan_ = info.GetValue(prefix + 11.ToString(), typeof(BitmapManaged[])) as BitmapManaged[];
            FilmScanConnect();
            // The analysis records are read only when the stored version is at least 1.
            if(classVersion >= 1) PicketFenceData_ = info.GetValue(prefix + 12.ToString(), typeof(PicketFenceData[])) as PicketFenceData[];

            // Rewraps the restored array so BitmapManagedArray and FilmScan_ refer to the same
            // scans.
            UpdateBitmapManagedArray();
		}

		#endregion

        #region Dose

        /// <summary>
        /// Returns an array aligned index by index with BitmapManagedArray: slot i holds the record
        /// whose BitmapManagedGuid equals bitmap i's image Id, and empty bitmaps leave their slot
        /// null.
        /// </summary>
        public PicketFenceData[] PicketFenceData
        {
            get
            {
                // The ~ operator yields a plain array from the read-only wrapper so it can be
                // indexed and measured.
                BitmapManaged[] bm = ~BitmapManagedArray;
                PicketFenceData[] pfd = new PicketFenceData[bm.Length];
                for (int ix = 0; ix < pfd.Length; ix++)
                {
                    if (bm[ix].IsNotNullOrEmpty()) pfd[ix] = PicketFenceData_.First(pfdx => pfdx.BitmapManagedGuid == bm[ix].ImageContext.ImageInfo.Id);
                }
                return pfd;
            }
        }

        /// <summary>
        /// Stores or replaces the analysis record for one bitmap. Null input is ignored, and a
        /// record whose bitmap is not in the current list is reported and not stored.
        /// </summary>
        public void PicketFenceDataSet(PicketFenceData PicketFenceData)
        {
            if (PicketFenceData == null) return;
            Guid bm_Id = PicketFenceData.BitmapManagedGuid;

            // Empty bitmaps are skipped so their image info is not read.
            BitmapManaged bm = BitmapManagedArray.First(bmx => bmx.IsNotNullOrEmpty() && bmx.ImageContext.ImageInfo.Id == bm_Id);
            if (bm == null)
			{
                ExceptionRequest(GetType()?.ToString() + ".PicketFenceDataSet: bitmap  '" + PicketFenceData.BitmapManagedName + "' not found (" + PicketFenceData.BitmapManagedGuid.ToString() + "), unable to assign picket fence data.");
                return;
            }

            // Looks for an existing record with the same bitmap Id, so each bitmap keeps at most
            // one record.
            int pfd_ix = PicketFenceData_.IndexOfFirst(pfdx => pfdx.BitmapManagedGuid == bm_Id);
            if (pfd_ix >= 0)
			{
                PicketFenceData_[pfd_ix] = PicketFenceData;
            }
            else
            {
                PicketFenceData_ = PicketFenceData_.Append(new[] { PicketFenceData });
            }
            // Also removes records for bitmaps that have left the list since they were stored.
            CompressPicketFenceData();

            if(PicketFenceDataChanged != null) PicketFenceDataChanged(this, EventArgs.Empty);
        }

        public event EventHandler PicketFenceDataChanged;

        #region ITreatmentObject_PicketFenceDoseMap-Superseeded

        /// <summary>
        /// The members in this region pass straight through to the inherited bitmap array and
        /// selection, for callers that use the PickedFence names.
        /// </summary>
        public ArrayReadOnlyScalar<BitmapManaged> PickedFenceBitmapManagedArray
		{
			get
			{
				return BitmapManagedArray;
			}
		}

		public BitmapManaged PickedFenceBitmapManagedSelected
		{
			get
			{
				int ix = PickedFenceBitmapManagedSelectedIndex;
				// A negative index means nothing is selected, which gives null.
				return ix >= 0 ? BitmapManagedArray[ix] : null;
			}
		}

		public int PickedFenceBitmapManagedSelectedIndex
		{
			get
			{
				return BitmapManagedSelectedIndex;
			}
			set
			{
				BitmapManagedSelectedIndex = value;
			}
		}

		public event EventHandler PickedFenceBitmapManagedSelectedIndexChanged
		{
			add
			{
				BitmapManagedSelectedIndexChanged += value;
			}
			remove
			{
				BitmapManagedSelectedIndexChanged -= value;
			}
		}

		public RangeScalar<int> PickedFenceBitmapManagedSelectedIndexRange
		{
			get
			{
				// Spans every valid index; with three bitmaps the range is 0 to 2.
				return new RangeScalar<int>(0, BitmapManagedArray.LengthSafe() - 1);
			}
		}

        #endregion

        /// <summary>
        /// Drops every record and raises PicketFenceDataChanged even when the array was already
        /// empty.
        /// </summary>
        public void PicketFenceDataClear()
        {
            PicketFenceData_ = new PicketFenceData[0];
            if(PicketFenceDataChanged != null) PicketFenceDataChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Keeps only the records whose Guid matches the image Id of a non-empty bitmap in
        /// BitmapManagedArray, so callers must rebuild that array first.
        /// </summary>
        private void CompressPicketFenceData()
        {
            BitmapManaged[] bm = ~BitmapManagedArray;
            List<PicketFenceData> pfd = new List<PicketFenceData>();
            for (int ix = 0; ix < PicketFenceData_.Length; ix++)
            {
                if (bm.First(bmx => bmx.IsNotNullOrEmpty() && bmx.ImageContext.ImageInfo.Id == PicketFenceData_[ix].BitmapManagedGuid) != null) pfd.Add(PicketFenceData_[ix]);
            }
            PicketFenceData_ = pfd.ToArray();
        }

        #endregion

        private BitmapManaged[] FilmScan
        {
            get
            {
                return FilmScan_;
            }
            set
            {
                // Null becomes a one-element array holding a fresh empty bitmap, so FilmScan_ is
                // never null after this setter runs.
                if (value == null) value = new[] { BitmapManaged.New() };

                // Handlers leave the old scans before the field changes and join the new ones
                // after, so a scan kept in both arrays still has exactly one handler.
                FilmScanDisconnect();

                FilmScan_ = value;

                FilmScanConnect();

                // Names follow array position, so every reorder renames the scans.
                FilmScan_.Iterate((bmx, ix) => bmx.Name = txt_Film_Name + " #" + (ix + 1).ToString());

                // The wrapper must be rebuilt before compressing, because CompressPicketFenceData
                // reads BitmapManagedArray and not FilmScan_.
                UpdateBitmapManagedArray();

                CompressPicketFenceData();

                if (FilmScanChanged != null) FilmScanChanged(this, EventArgs.Empty);
            }
		}

        private event EventHandler FilmScanChanged;

        private void FilmScanConnect()
        {
            if (FilmScan_ != null)
            {
                // Any scan's BitmapChanged reaches FilmScan_BitmapChanged, which normalizes the
                // empty-bitmap slot.
                for (int fx = 0; fx < FilmScan_.Length; fx++) FilmScan_[fx].BitmapChanged += FilmScan_BitmapChanged;
            }
        }

        private void FilmScanDisconnect()
        {
            if (FilmScan_ != null)
            {
                for (int fx = 0; fx < FilmScan_.Length; fx++) FilmScan_[fx].BitmapChanged -= FilmScan_BitmapChanged;
            }
        }

        private void BitmapManagedOpenImageGroup(string[] FileNames)
        {
            // An empty or missing result adds nothing.
            BitmapManaged[] bmNew = BitmapManaged.BitmapManagedOpenImageGroup(FileNames, this, null);

            if (bmNew.LengthSafe() > 0) AddBitmapManagedArray(bmNew);
        }

        /// <summary>
        /// Adds new scans after the current non-empty ones. With current [A, empty] and new [B, C],
        /// the result is [A, B, C, empty] when AutoAddEmptyBitmap is set.
        /// </summary>
        private void AddBitmapManagedArray(BitmapManaged[] BitmapManagedNew)
        {
            // Empty entries from the caller are dropped first, so only real images are counted,
            // recorded in the history and added.
            BitmapManagedNew = BitmapManagedNew.Filter(bmx => bmx.IsNotNullOrEmpty());
            if (BitmapManagedNew.Length > 0)
            {
                // Gives for example "3 bitmaps opened."; the plural "s" is added only for more
                // than one.
                ProgressStatusRequest(BitmapManagedNew.Length.ToLongString() + " bitmap" + "s".If(BitmapManagedNew.Length > 1) + " opened.");

                // Records the batch's file paths as a group so the recent-groups menu can reopen
                // it later.
                TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.Add(BitmapManagedNew.Convert(bmx => bmx.Uri.AbsoluteOrFilePath()));
                if (AutoAddEmptyBitmap) BitmapManagedNew = BitmapManagedNew.Append(new[] { BitmapManaged.New() });

                // Any empty bitmap already in the list is dropped here, so the one appended above
                // is the only empty slot.
                FilmScan = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty()).Append(BitmapManagedNew);
            }
        }

        protected virtual void UpdateBitmapManagedArray()
        {
            // Wraps FilmScan_ itself, so later in-place edits of the array show through the
            // wrapper.
            BitmapManagedArray = new ArrayReadOnlyScalar<BitmapManaged>(FilmScan_ as BitmapManaged[]);
        }

        /// <summary>
        /// Builds a fresh menu on each call. Whether items appear or are enabled depends on the
        /// state at build time, and each click handler reads the state when it runs.
        /// </summary>
        public ToolStripItem[] ContextMenuStripItems(ToolStripItem sender)
        {
            #region Bitmap-Content

            ArrayList cmsi = new ArrayList();

            {
                cmsi.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.FolderOpenFilm.ToBitmap(ToolStripMenuItemIconSize), "Open multiple images from files",
                                       (ss, ee) =>
                                       {
                                           ProgressStatusRequest("Open image file dialog started.");

                                           OpenFileDialog dlg = FileDialogs.BitmapFileSelectionDialog;
                                           dlg.Multiselect = true;
                                           dlg.Title = "Open image files";
                                           if (dlg.ShowDialog() == DialogResult.OK)
                                           {
                                               // Saves the chosen folder on the shared dialog so
                                               // the next open starts there.
                                               dlg.InitialDirectory = Path.GetDirectoryName(dlg.FileName);

                                               BitmapManagedOpenImageGroup(dlg.FileNames);
                                           }
                                       }
                                   )
                               );

                cmsi.Add(BaseControl.ToolStripMenuItemNew("Open multiple images from Dicom file",
                                                          (ss, ee) =>
                                                          {
                                                              ProgressStatusRequest("Open Dicom image file dialog started.");


                                                              OpenDicomFileDialog dlg = TreatmentCaseTreeViewWinCtrl.OpenDicomImageFileDialog();
                                                              dlg.BitmapManagedMultiSelection = true;
                                                              dlg.Text = "Open images from Dicom file";

                                                              // Only the images the user ticked in the Dicom
                                                              // dialog are passed on, and AddBitmapManagedArray
                                                              // then drops empty ones.
                                                              if (dlg.ShowDialog() == DialogResult.OK) AddBitmapManagedArray((~dlg.BitmapManagedArray).Filter(~dlg.OpenDicomFileWinCtrl.BitmapManagedSelectedIndices));
                                                          }
                                   )
                               );

                if (TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.Length > 0)
                {
                    ToolStripMenuItem dih = BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.DocFilm.ToBitmap(FormFromControl.ToolStripMenuItemIconSize),
                                                                      "Recent image file goups"
                                                                     );
                    ToolStripItemCollection dihdic = dih.DropDownItems;
                    {
                        ToolStripItem[] dihi = TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory.ToArray().Convert(fnex =>
                        {
                            // A click looks up the history entry by the clicked item's text, which
                            // is the group name, and reopens that group's files.
                            ToolStripMenuItem tsmi = BaseControl.ToolStripMenuItemNew(fnex.Icon.ToBitmap(FormFromControl.ToolStripMenuItemIconSize),
                                                                                      fnex.Name, (ss, ee) => BitmapManagedOpenImageGroup(TreatmentCaseTreeViewWinCtrl.BitmapFileGroupHistory[((ToolStripMenuItem)ss).Text].FileNames)
                                                                                     );
                            tsmi.ToolTipText = fnex.ToolTipText;
                            return tsmi;
                        }
                                                                      );
                        dihdic.AddRange(dihi);
                    }

                    cmsi.Add(dih);
                }
            }

            #endregion

            cmsi.Add(new ToolStripSeparator());

            #region Region selection duplication

            // The duplicate submenu appears only when at least one non-empty bitmap has a frame of
            // the MLC-movement region type.
            if ((~BitmapManagedArray).Filter(bmx => bmx.IsNotNullOrEmpty() && (~bmx.Frames).Count(brsx => brsx.RegionType == BitmapRegionSelector.RegionTypes.TreatmentFieldMlcMovement) > 0).Length > 0)
            {
                cmsi.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.FrameShapeRectangle.ToBitmap(ToolStripMenuItemIconSize)
                                                                     .Overlay(Resources.Icons.PreDef.OverlayDocDouble.ToBitmap(ToolStripMenuItemIconSize)),
                                                          "Duplicate analysis frame from",
                                                          (~BitmapManagedArray).Filter(bmx => bmx.IsNotNullOrEmpty() && (~bmx.Frames).Count(brsx => brsx.RegionType == BitmapRegionSelector.RegionTypes.TreatmentFieldMlcMovement) > 0)
                                                                            .Convert(bmx => BaseControl.ToolStripMenuItemNew(bmx.Name
                                                                                                                           , (ss, ee) =>
                                                                                                                             {
                                                                                                                                 // Takes the first MLC-movement frame of the chosen
                                                                                                                                 // source bitmap.
                                                                                                                                 BitmapRegionSelector brs = bmx.Frames.First(brsx => brsx.RegionType == BitmapRegionSelector.RegionTypes.TreatmentFieldMlcMovement);
                                                                                                                                 if (brs == null) return;
                                                                                                                                 for (int ix = 0; ix < BitmapManagedArray.Length; ix++)
                                                                                                                                 {
                                                                                                                                     if (BitmapManagedArray[ix].InstanceId == bmx.InstanceId) continue;
                                                                                                                                     // Every other bitmap, the empty one included, gets
                                                                                                                                     // its whole frame list replaced by a clone of that
                                                                                                                                     // single frame, and any frames it had are discarded.
                                                                                                                                     BitmapManagedArray[ix].Frames = new[] { brs.Clone() as BitmapRegionSelector };
                                                                                                                                 }
                                                                                                                             }
                                                                                                                            )
                                                                                     )
                                                         )
                                  );
            }

            #endregion Region selection duplication

            #region Reset

            cmsi.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.Film.ToBitmap(ToolStripMenuItemIconSize).MakeTransparent(0.5f)
                                                                .Overlay(Resources.Icons.PreDef.DeleteRed.ToBitmap(ToolStripMenuItemIconSize)),
                                                      "Reset all (remove images and related data)",
                                                      (ss, ee) =>
                                                      {
                                                          // The count covers non-empty images only.
                                                          if (MessageBox.Show("Reset images, remove " + FilmScan_.Count(bmx => bmx.IsNotNullOrEmpty()).ToLongString() + " non-empty image" + "s".If(FilmScan_.Length > 1) + " from memory", "Reset images", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                                          {
                                                              // The setter turns null into a single empty bitmap,
                                                              // and the compress step it runs then removes every
                                                              // analysis record.
                                                              FilmScan = null;
                                                          }
                                                      }
                                    , false, FilmScan_.Length > 1
                                                     )
                              );

            #endregion

            #region Normalize film[]-length

            // Shown whenever the list does not hold exactly one empty or null bitmap; [A, empty,
            // B, empty] has two and shows the item.
            if(FilmScan.Filter(bmx => bmx.IsNullOrEmpty()).LengthSafe() != 1)
            {
                cmsi.Add(new ToolStripSeparator());

                cmsi.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.BmpFilm.ToBitmap(ToolStripMenuItemIconSize).Overlay(Resources.Icons.PreDef.PlusBlue.ToBitmap(ToolStripMenuItemIconSize), 0.5f, ContentAlignment.BottomLeft),
                                                          "Normalize image data",
                                                          (ss, ee) =>
                                                          {
                                                              int initialLength = FilmScan.Length;
                                                              BitmapManaged bmNew = BitmapManaged.New();
                                                              // Non-empty scans keep their order and one new empty
                                                              // bitmap goes last, so [A, empty, B, empty] becomes
                                                              // [A, B, empty].
                                                              FilmScan = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty()).Append(new[] { bmNew });
                                                              int currentLength = FilmScan.Length;
                                                              ProgressStatusRequest("Image array adjusted to have empty image at the end, new length = " + currentLength + ", old length = " + initialLength + ".");
                                                          },
                                                          false,
                                                          true,
                                                          "Realigns all images and assures an empty image at the end."
                                                         )
                                  );
            }

            #endregion

            cmsi.Add(new ToolStripSeparator());

            // PicketFenceData has one slot per bitmap, null slots included, so this counts
            // bitmaps. It is read once when the menu is built, and both the prompt text and the
            // enabled state use that value.
            int PicketFenceDataLength = PicketFenceData.LengthSafe();

            cmsi.Add(BaseControl.ToolStripMenuItemNew(Resources.Icons.PreDef.PicketFenceGray.ToBitmap(ToolStripMenuItemIconSize).MakeTransparent(0.5f).Overlay(Resources.Icons.PreDef.DeleteRed.ToBitmap(ToolStripMenuItemIconSize)),
                                                      "Reset analysis data",
                                                      (ss, ee) =>
                                                      {
                                                          if (MessageBox.Show("Reset analysis data from memory (" + PicketFenceDataLength.ToLongString() + " set" + PicketFenceDataLength.IsPlural("s") + ") ?", "Reset analysis data", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                                          {
                                                              PicketFenceDataClear();
                                                          }
                                                      }
                                                 , false, PicketFenceDataLength > 0
                                                     )
                              );

            return cmsi.ToArray(typeof(ToolStripItem)) as ToolStripItem[];
        }

        public override object Clone()
        {
            // Uses the copy constructor, so the scans are cloned as well.
            return new TreatmentObject_PicketFence(this);
        }

        /// <summary>
        /// Set while the handler runs, because replacing FilmScan rewires and renames bitmaps and
        /// must not re-enter the normalization.
        /// </summary>
        private bool Film_BitmapChangedActive = false;
        private void FilmScan_BitmapChanged(object sender, EventArgs args)
        {
            if (Film_BitmapChangedActive) return;
            try
            {
                Film_BitmapChangedActive = true;

                // Normalization is chosen by how many scans are empty, and every branch that
                // changes the list goes through the FilmScan setter.
                switch (FilmScan_.Count(bmx => bmx.IsEmpty))
				{
					// With no empty scan, one is appended only when AutoAddEmptyBitmap is set.
					case 0: // Add a bitmap
						if (AutoAddEmptyBitmap)
						{
							BitmapManaged bm = BitmapManaged.New();
							FilmScan = FilmScan_.Filter(bmx => bmx.IsNotNullOrEmpty()).Append(new[] { bm });
						}
						break;
					case 1: // exactly one empty bitmap, array is good, do nothing
						break;
					// With several empty scans, the first one found is kept and moved last and the
					// others are dropped: [A, e1, B, e2] becomes [A, B, e1].
					default: // Move it to last place
						BitmapManaged bmEmpty = FilmScan_.First(bmx => bmx.IsEmpty);
						FilmScan = FilmScan.Filter(bmx => bmx.IsNotNullOrEmpty()).Append(new[] { bmEmpty });
						break;
				}
			}
			catch(Exception exc)
			{
				// Failures are reported rather than thrown back to the bitmap that raised the
				// event.
				ExceptionRequest("TreatmentObject_PicketFence.FilmScan_BitmapChanged: Exception managing bitmaps.", exc);
			}
			finally
			{
                // Cleared in finally so one failure does not block later handling.
                Film_BitmapChangedActive = false;
			}
		}
	}

    #region TreatmentObject_PicketFenceDoseMap_Extensions

    public static class TreatmentObject_PicketFenceDoseMap_Extensions
    {
        /// <summary>
        /// Dose and Film have their own labels; any other mode, All included, shows "All".
        /// </summary>
        public static string DisplayName(this TreatmentObject_PicketFenceDoseMap.PickedFenceBitmapManagedModes Mode)
        {
            switch (Mode)
            {
                case TreatmentObject_PicketFenceDoseMap.PickedFenceBitmapManagedModes.Dose:
                    return "Dose maps";
                case TreatmentObject_PicketFenceDoseMap.PickedFenceBitmapManagedModes.Film:
                    return "Film scans";
                default:
                    break;
            }
            return "All";
        }

        /// <summary>
        /// Modes without a branch fall back to the empty icon; All gets the scan icon with a
        /// half-size "all" overlay at the bottom left.
        /// </summary>
        public static Bitmap ToIconBitmap(this TreatmentObject_PicketFenceDoseMap.PickedFenceBitmapManagedModes Mode, IconSize Size)
        {
            switch (Mode)
            {
                case TreatmentObject_PicketFenceDoseMap.PickedFenceBitmapManagedModes.Film:
                    return Resources.Icons.PreDef.Film.ToBitmap(Size);
                case TreatmentObject_PicketFenceDoseMap.PickedFenceBitmapManagedModes.Dose:
                    return Resources.Icons.PreDef.DoseMap.ToBitmap(Size);
                case TreatmentObject_PicketFenceDoseMap.PickedFenceBitmapManagedModes.All:
                    return (Resources.Icons.PreDef.BmpFilm.ToBitmap(Size).Overlay(Resources.Icons.PreDef.All.ToBitmap(Size), 0.5f, ContentAlignment.BottomLeft) as Bitmap);
                default:
                    break;
            }
            return Resources.Icons.PreDef.Empty.ToBitmap(Size);
        }

        /// <summary>
        /// Any mode other than Dose or Film is described as using all images.
        /// </summary>
        public static string Description(this TreatmentObject_PicketFenceDoseMap.PickedFenceBitmapManagedModes Mode)
        {
            switch (Mode)
            {
                case TreatmentObject_PicketFenceDoseMap.PickedFenceBitmapManagedModes.Dose:
                    return "Only dose maps are used to carry out picket fence analysis.";
                case TreatmentObject_PicketFenceDoseMap.PickedFenceBitmapManagedModes.Film:
                    return "Only film scans used for picket fence analysis.";
                default:
                    break;
            }
            return "All available images are used for picket fence analysis.";
        }
    }

    #endregion TreatmentObject_PicketFenceDoseMap_Extensions
}
