/*
 * Shows the current treatment case header as two read-only text boxes, one for the patient and one
 * for the case, each beside an icon button, plus a hidden combo box of case headers that appears
 * when the mouse hovers over the case text box. Assigning TreatmentCaseHeader refreshes the texts
 * and tool tips, rebuilds the combo box from TreatmentCaseHeaderColl and raises
 * TreatmentCaseHeaderChanged. Picking a combo item either raises TreatmentCaseHeaderSelected or,
 * when no handler is attached, assigns the header directly. UpdateControl lays out the children on
 * load and resize in one of two arrangements, chosen by VisibleTextBoxes. Boolean guard flags stop
 * the header setter, the combo selection update and the layout from re-entering through the events
 * they raise.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Basics;
using BasicsWinCtrl;
using Numerics;
using Resources;

namespace FilmQaWinCtrl
  {
    /// <summary>
    /// Selector for TreatmentCaseHeader
    /// </summary>
    public class TreatmentCaseHeaderSelectorWinCtrl : BasicsWinCtrl.BaseControl, IRecurSerializable
    {
        TextBox         tb_Patient;
        TextBox         tb_Case;
        /// <summary>
        /// Labelled wrappers around the two text boxes. Layout, visibility and tool tip captions
        /// are applied to these wrappers rather than to the text boxes.
        /// </summary>
        BaseControlLabelled     bcl_Patient;
        BaseControlLabelled     bcl_Case;

        /// <summary>
        /// Clicks on this button are exposed as the TreatmentCaseHeaderRequested event, and clicks
        /// on bt_HeaderRequested as TreatmentHeaderRequested.
        /// </summary>
        BasicsWinCtrl.ButtonWinCtrl bt_CaseHeaderRequested;
        BasicsWinCtrl.ButtonWinCtrl bt_HeaderRequested;
        static System.Drawing.Icon TreatmentCaseHeaderIcon = Icons.PreDef.Radiation;

        /// <summary>
        /// UpdateControl takes the larger of width and height, here 36, as the smallest edge of the
        /// square buttons.
        /// </summary>
        System.Drawing.Size         bt_SizeMin = new System.Drawing.Size (36, 36);

        /// <summary>
        /// Starts hidden. Layout places it over bcl_Case, and it becomes visible only while the
        /// mouse is over tb_Case and it holds items.
        /// </summary>
        ComboBox cb_CaseHeaders;

        public TreatmentCaseHeaderSelectorWinCtrl ()
          {
            // One padding value is shared by both buttons, but only the case button stretches its
            // image to the maximum.
            System.Windows.Forms.Padding padding = new System.Windows.Forms.Padding (3, 3, 3, 3);

            bt_CaseHeaderRequested = new BasicsWinCtrl.ButtonWinCtrl (TreatmentCaseHeaderIcon, TreatmentCaseHeaderIcon);
            bt_CaseHeaderRequested.ImagePadding = padding;
            bt_CaseHeaderRequested.ImageStretchToMax = true;


            bt_HeaderRequested = new BasicsWinCtrl.ButtonWinCtrl (Icons.PreDef.User1, Icons.PreDef.User1);
            bt_HeaderRequested.ImagePadding = padding;


            cb_CaseHeaders = new ComboBox ();
            cb_CaseHeaders.Visible = false;

            tb_Patient = new TextBox ();
            tb_Patient.ReadOnly = true;
            bcl_Patient = new BasicsWinCtrl.BaseControlLabelled ((Control) tb_Patient);
            bcl_Patient.Text = "Patient";
            bcl_Patient.SizeAutoAdapt = true;

            tb_Case = new TextBox ();
            tb_Case.ReadOnly = true;
            bcl_Case = new BasicsWinCtrl.BaseControlLabelled ((Control) tb_Case);
            bcl_Case.Text = "Case";
            bcl_Case.LabelCounterWinCtrl_dY = 2;
            bcl_Case.SizeAutoAdapt = true;

            Controls_Add (cb_CaseHeaders);

            Controls_Add (bt_HeaderRequested);
            Controls_Add (bt_CaseHeaderRequested);
            Controls_Add (bcl_Patient);
            Controls_Add (bcl_Case);

            // Each child gets its own strip. The case-side controls use the case Opening handler
            // and the patient-side controls use the patient handler. Both handlers build the same
            // option items and differ only in which public event they forward.
            bcl_Case.ContextMenuStrip = ContextMenuStripNew (TreatmentCaseHeader_ContextMenuStrip_Opening);
            bt_CaseHeaderRequested.ContextMenuStrip = ContextMenuStripNew (TreatmentCaseHeader_ContextMenuStrip_Opening);

            bcl_Patient.ContextMenuStrip = ContextMenuStripNew (TreatmentHeader_ContextMenuStrip_Opening);
            cb_CaseHeaders.ContextMenuStrip = ContextMenuStripNew (TreatmentCaseHeader_ContextMenuStrip_Opening);
            bt_HeaderRequested.ContextMenuStrip = ContextMenuStripNew (TreatmentHeader_ContextMenuStrip_Opening);

            // Layout reruns on Load and on every resize. UpdateControl itself sets Height or Size,
            // which raises SizeChanged again, and UpdateControlActive makes that nested call
            // return at once.
            this.Load += new EventHandler (UpdateControl);
            this.SizeChanged += new EventHandler (UpdateControl);
            this.ForeColorChanged += new EventHandler (UpdateColor);
            this.BackColorChanged += new EventHandler (UpdateColor);

            this.LostFocus += new EventHandler (cb_CaseHeaders_Hide);
            this.MouseLeave += new EventHandler (cb_CaseHeaders_Hide);

            // Hovering over the case text box reveals the combo box. Moving over the rest of the
            // case wrapper, the patient controls or either button hides it again.
            tb_Case.MouseEnter += new EventHandler (cb_CaseHeaders_Show);
            tb_Case.MouseMove += new MouseEventHandler (cb_CaseHeaders_Show);

            bcl_Case.MouseMove += new MouseEventHandler (cb_CaseHeaders_Hide);

            tb_Patient.MouseMove += new MouseEventHandler (cb_CaseHeaders_Hide);
            bcl_Patient.MouseMove += new MouseEventHandler (cb_CaseHeaders_Hide);

            bt_CaseHeaderRequested.MouseEnter += new EventHandler (cb_CaseHeaders_Hide);
            bt_HeaderRequested.MouseEnter += new EventHandler (cb_CaseHeaders_Hide);

            // The refresh handlers are attached here, before any handler added through the
            // Requested events. Those handlers attach to the same Click events, so they run
            // afterwards.
            bt_CaseHeaderRequested.Click += (object sender, EventArgs args) =>
                {
                    bt_CaseHeaderRequested.Refresh ();
                };

            bt_HeaderRequested.Click += (object sender, EventArgs args) =>
                {
                    bt_HeaderRequested.Refresh ();
                };

            // Leaving the combo box or taking focus away from it hides the combo box, so it only
            // shows during hover or use.
            cb_CaseHeaders.MouseLeave += new EventHandler (cb_CaseHeaders_Hide);
            cb_CaseHeaders.LostFocus += new EventHandler (cb_CaseHeaders_Hide);

            cb_CaseHeaders.SelectedIndexChanged += new EventHandler (cb_CaseHeaders_SelectedIndexChanged);

            // Rebuilds the combo list whenever the header collection reports a change, so newly
            // saved cases appear without reassigning the header.
            TreatmentCaseHeaderColl.CollChanged += (object sender, EventArgs args) =>
                {
                    cb_CaseHeaders_UpdateData ();
                };
          }

        /// <summary>
        /// Stores only the two display options, not the selected header. With prefix "sel" the keys
        /// are "sel_11" and "sel_12", and SetObjectData must read back the same keys.
        /// </summary>
        public virtual void GetObjectData (string prefix, ISerializationInfo info, IStreamingContext context)
          {
            prefix += "_";

            info.AddValue (prefix + 11.ToString (), TreatmentCaseHeaderWithSameId_);
            info.AddValue (prefix + 12.ToString (), VisibleTextBoxes_);
          }


        /// <summary>
        /// Restores the options through the public setters rather than the fields, so any value
        /// that differs rebuilds the combo box or reruns layout and raises its Changed event.
        /// Unchanged values return early in the setters.
        /// </summary>
        public virtual void SetObjectData (string prefix, ISerializationInfo info, IStreamingContext context)
          {
            prefix += "_";

            // SuspendLayout is matched by ResumeLayout once both setters have run. The two setters
            // below rebuild the combo box and rerun the layout.
            SuspendLayout ();

            try
              {
                TreatmentCaseHeaderWithSameId = info.GetBoolean (prefix + 11.ToString ());
                VisibleTextBoxes = info.GetBoolean (prefix + 12.ToString ());
              }
            finally { ResumeLayout (); }
          }

        /// <summary>
        /// Starts at TreatmentCaseHeader.Null, and the setter maps null to Null as well, so
        /// UpdateData and the menu code can dereference the header without a null check.
        /// </summary>
        TreatmentCaseHeader TreatmentCaseHeader_ = TreatmentCaseHeader.Null;
        /// <summary>
        /// Set while the setter runs. A nested assignment, for example from a
        /// TreatmentCaseHeaderChanged handler, is dropped rather than queued.
        /// cb_CaseHeaders_SelectedIndexChanged also reads this flag, to ignore selection changes
        /// caused by the setter's own combo rebuild.
        /// </summary>
        bool TreatmentCaseHeaderActive = false;
        public TreatmentCaseHeader TreatmentCaseHeader
          {
            get { return TreatmentCaseHeader_; }
            set
              {
                if (TreatmentCaseHeaderActive) return;
                TreatmentCaseHeaderActive = true;

                try
                  {
                    if (value == null) value = TreatmentCaseHeader.Null;
                    TreatmentCaseHeader_ = value;

                    // Texts and tool tips are updated first, then the combo list and its
                    // selection, and only then is the event raised, so handlers see a consistent
                    // control.
                    UpdateData ();
                    cb_CaseHeaders_UpdateData ();

                    if (TreatmentCaseHeaderChanged != null) TreatmentCaseHeaderChanged (this, EventArgs.Empty);
                  }

                catch (Exception exception)
                  {
                    // Errors are reported, not rethrown. If the failure happens after the field
                    // was assigned, the new header stays stored even though the display may be
                    // partly updated.
                    ExceptionRequest ("TreatmentCaseHeaderSelectorWinCtrl.TreatmentCaseHeader: Exception assigning header data.", exception);
                  }
                finally { TreatmentCaseHeaderActive = false; }
              }
          }

        /// <summary>
        /// Raised only by the setter after a completed update. It is not raised for assignments
        /// ignored by the reentrancy guard.
        /// </summary>
        public event EventHandler TreatmentCaseHeaderChanged;


        /// <summary>
        /// Subscriptions are forwarded to the button's Click event, so handlers receive the button,
        /// not this control, as sender.
        /// </summary>
        public event EventHandler TreatmentCaseHeaderRequested
          {
            add { bt_CaseHeaderRequested.Click += value; }
            remove { bt_CaseHeaderRequested.Click -= value; }
          }

        public event EventHandler TreatmentHeaderRequested
          {
            add { bt_HeaderRequested.Click += value; }
            remove { bt_HeaderRequested.Click -= value; }
          }

        /// <summary>
        /// When this event has handlers, a combo pick is only reported through it and the shown
        /// header is not changed. Handlers must assign TreatmentCaseHeader themselves for the
        /// display to follow.
        /// </summary>
        public event TreatmentCaseHeaderEventHandler TreatmentCaseHeaderSelected;
        /// <summary>
        /// One args instance is reused for every raise, so its TreatmentCaseHeader is overwritten
        /// by the next selection. Handlers should copy the value rather than keep the args object.
        /// </summary>
        TreatmentCaseHeaderEventArgs TreatmentCaseHeaderEventArgs = new TreatmentCaseHeaderEventArgs ();

        bool VisibleTextBoxes_ = true;
        /// <summary>
        /// True lays the control out as two rows of button plus labelled text box. False collapses
        /// it to the two buttons only.
        /// </summary>
        public bool VisibleTextBoxes
          {
            get { return VisibleTextBoxes_; }
            set
              {
                if (VisibleTextBoxes_ == value) return;
                VisibleTextBoxes_ = value;
                InvokeSmart (UpdateControl);
                if (VisibleTextBoxesChanged != null) VisibleTextBoxesChanged (this, EventArgs.Empty);
              }
          }

        public event EventHandler VisibleTextBoxesChanged;

        bool TreatmentCaseHeaderWithSameId_ = false;
        /// <summary>
        /// When true and the current header has a non-null patient, the combo box lists only cases
        /// whose patient Id.Id matches the current one.
        /// </summary>
        public bool TreatmentCaseHeaderWithSameId
          {
            get { return TreatmentCaseHeaderWithSameId_; }
            set
              {
                if (TreatmentCaseHeaderWithSameId_ == value) return;
                TreatmentCaseHeaderWithSameId_ = value;

                cb_CaseHeaders_UpdateData ();

                if (TreatmentCaseHeaderWithSameIdChanged != null) TreatmentCaseHeaderWithSameIdChanged (this, EventArgs.Empty);
              }
          }

        public event EventHandler TreatmentCaseHeaderWithSameIdChanged;

        void UpdateColor (object sender, EventArgs args)
          {
          }

        /// <summary>
        /// The case text is the site with CapitalizeFirst applied, then " - ", then the physician,
        /// or "N/A" for the Null header. The patient text is "Last, First", "anonymous" when the
        /// last name is empty, or "N/A" for a Null patient. For last name L and first name F it
        /// reads "L, F".
        /// </summary>
        void UpdateData ()
          {
            TreatmentCaseHeader  tch = TreatmentCaseHeader;
            // Id is read before any null-value check, so even the Null case header must expose a
            // non-null patient header here.
            TreatmentHeader      th  = tch.Id;

            string s1 = th.ToolTipText;
            string s2 = tch.ToolTipText;

            if (!TreatmentCaseHeader.IsNullValue (tch)) tb_Case.Text = tch.Site.CapitalizeFirst () + " - " + tch.Physician;
            else            tb_Case.Text = "N/A";

            string s3 = s1;

            if (!TreatmentHeader.IsNullValue (th))
              {
                if (th.PatientLastName != string.Empty) tb_Patient.Text = th.PatientLastName + ", " + th.PatientFirstName;
                else tb_Patient.Text = "anonymous";
              }
            else tb_Patient.Text = "N/A";

            // Combined tip: the patient tool tip, a blank line, then the case tool tip. The same
            // text goes on both text boxes, both wrappers and the control itself.
            string s = s3 + "\n\n" + s2;

            ToolTip.SetToolTip (tb_Patient, s);
            ToolTip.SetToolTip (tb_Case, s);

            bcl_Patient.ToolTip_Caption = s;
            bcl_Case.ToolTip_Caption = s;
            ToolTip_Caption = s;

            // Each button's tip shows its action followed only by the tool tip of its own header,
            // not the combined text.
            bt_HeaderRequested.ToolTip_Caption = "Assign, edit patient data, open patient library" + "\n\n" + s1;
            bt_CaseHeaderRequested.ToolTip_Caption = "Assign, edit case data, open case library" + "\n\n" + s2;
          }

        /// <summary>
        /// Updates combo box data and item selection.
        /// </summary>
        void cb_CaseHeaders_UpdateData ()
          {
            // Called from the header setter, from the same-patient toggle and from every
            // collection change. Headers with an empty LastKnownFileName are left out under either
            // filter.
            try
              {
                cb_CaseHeaders.Items.Clear ();

                Func<TreatmentCaseHeader, bool> c;

                // The same-patient filter needs a non-null patient. Otherwise it falls back to
                // listing all saved cases. The patient id is captured as a string when the list is
                // rebuilt.
                if (TreatmentCaseHeaderWithSameId_ && !TreatmentHeader.IsNullValue (TreatmentCaseHeader.Id))
                  {
                    string id = TreatmentCaseHeader.Id.Id;
                    c = (TreatmentCaseHeader tch) => { return tch.Id.Id == id && tch.LastKnownFileName != string.Empty; };
                  }
                else c = (TreatmentCaseHeader tch) => { return tch.LastKnownFileName != string.Empty; };

                // Items are added in the order Query returns them.
                cb_CaseHeaders.Items.AddRange (TreatmentCaseHeaderColl.Query (c));

                cb_CaseHeaders.DropDownWidthSetAllVisible ();

                // Selection runs after the list is filled. If the current header is absent, it is
                // inserted at the top, so the combo box always shows it.
                cb_CaseHeaders_UpdateSelectedIndex ();
              }

            catch (Exception exception)
              {
                ExceptionRequest ("TreatmentCaseHeaderSelectorWinCtrl.cb_CaseHeaders_UpdateData: Exception assigning combo box items.", exception);
              }
          }

        /// <summary>
        /// Gets index of tch in combo box or -1, if not contained.
        /// </summary>
        int cb_CaseHeaders_IndexOf (TreatmentCaseHeader tch)
          {
            ComboBox.ObjectCollection items = cb_CaseHeaders.Items;

            for (int i = 0; i < items.Count; i++)
                if (tch.CompareTo (items[i]) == 0) return i;
            return -1;
          }

        /// <summary>
        /// Set while the selection is assigned in code, so cb_CaseHeaders_SelectedIndexChanged
        /// treats that change as programmatic and does nothing.
        /// </summary>
        bool cb_CaseHeaders_UpdateSelectedIndex_Active = false;
        /// <summary>
        /// Updates combo box item selection.
        /// </summary>
        void cb_CaseHeaders_UpdateSelectedIndex ()
          {
            if (cb_CaseHeaders_UpdateSelectedIndex_Active) return;
            
            try
              {
                cb_CaseHeaders_UpdateSelectedIndex_Active = true;

                // Example: the list holds 3 filtered cases and the current header is the Null
                // header or belongs to another patient. The index is -1, so the header is inserted
                // at 0 and selected, giving 4 items.
                int index = cb_CaseHeaders_IndexOf (TreatmentCaseHeader);

                if (index < 0)
                  {
                    cb_CaseHeaders.Items.Insert (0, TreatmentCaseHeader);
                    cb_CaseHeaders.SelectedIndex = 0;
                  }
                else cb_CaseHeaders.SelectedIndex = index;
              }

            catch (Exception exception)
              {
                ExceptionRequest ("TreatmentCaseHeaderSelectorWinCtrl.cb_CaseHeaders_UpdateSelectedIndex: Exception selecting combo box index.", exception);
              }

            finally { cb_CaseHeaders_UpdateSelectedIndex_Active = false; }
          }


        /// <summary>
        /// Appends the options at the end of the collection.
        /// </summary>
        public int AddMenuItem_Options (ToolStripItemCollection tsic)
          {
            return AddMenuItem_Options (tsic, tsic.Count);
          }

        /// <summary>
        /// Adds menu items to specified contect menu strip.
        /// </summary>
        /// <param name="tsic">Menu items collection</param>
        public int AddMenuItem_Options (ToolStripItemCollection tsic, int pos)
          {
            int s_count = tsic.Count;

            TreatmentCaseHeader tch = TreatmentCaseHeader;

            // A checkable toggle whose third argument is the current VisibleTextBoxes value.
            // Clicking it flips the property, which reruns the layout.
            tsic.Insert (pos++, ToolStripMenuItemNew ("Show patient and case information", delegate (object s, EventArgs e) { VisibleTextBoxes = !VisibleTextBoxes; }, VisibleTextBoxes));

            if (VisibleTextBoxes)
              {
                string ws = "Show only same patient cases";

                // The label names the patient unless PatientLastName is exactly "N/A". The
                // header's Id is read here with no null check.
                if ("N/A" != tch.Id.PatientLastName) ws = "Show only '" + tch.Id.PatientLastName + ", " + tch.Id.PatientFirstName + "' cases";

                tsic.Add (ToolStripMenuItemNew (ws, delegate (object s, EventArgs e) { TreatmentCaseHeaderWithSameId = !TreatmentCaseHeaderWithSameId; }, TreatmentCaseHeaderWithSameId));
              }

            return tsic.Count - s_count;
          }


        /// <summary>
        /// Assigning a strip to this control also replaces the strips of both labelled wrappers,
        /// overriding the per-wrapper strips set in the constructor. The buttons and the combo box
        /// keep their own strips.
        /// </summary>
        public override ContextMenuStrip ContextMenuStrip
          {
            get { return base.ContextMenuStrip; }
            set
              {
                base.ContextMenuStrip = value;

                bcl_Patient.ContextMenuStrip = value;
                bcl_Case.ContextMenuStrip = value;
              }
          }

        /// <summary>
        /// Raised after the built-in options are added, so subscribers can append their own items
        /// to the same strip.
        /// </summary>
        public event CancelEventHandler ContextMenuStrip_TreatmentHeader_Opening;
        public event CancelEventHandler ContextMenuStrip_TreatmentCaseHeader_Opening;

        /// <summary>
        /// Handles the Opening event of the patient context menu strips.
        /// </summary>
        void TreatmentHeader_ContextMenuStrip_Opening (object sender, CancelEventArgs args)
          {
            try
              {
                // The items are rebuilt on every opening, so the check marks reflect the current
                // settings. The sender must be a ContextMenuStrip.
                ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;
                tsic.Clear ();
                AddMenuItem_Options (tsic);
                if (ContextMenuStrip_TreatmentHeader_Opening != null) ContextMenuStrip_TreatmentHeader_Opening (sender, args);
                // This line runs after the subscribers, so it overwrites any Cancel they set. The
                // menu opens whenever at least one item remains.
                args.Cancel = tsic.Count == 0;
              }

            catch (Exception exception)
              {
                ExceptionRequest ("TreatmentHeaderGridWinCtrl.TreatmentHeader_ContextMenuStrip_Opening: Exception opening context menu.", exception);
              }
          }

        /// <summary>
        /// Same sequence as the patient handler, but forwards to
        /// ContextMenuStrip_TreatmentCaseHeader_Opening.
        /// </summary>
        void TreatmentCaseHeader_ContextMenuStrip_Opening (object sender, CancelEventArgs args)
          {
            try
              {
                ToolStripItemCollection tsic = (sender as ContextMenuStrip).Items;

                tsic.Clear ();

                AddMenuItem_Options (tsic);

                if (ContextMenuStrip_TreatmentCaseHeader_Opening != null) ContextMenuStrip_TreatmentCaseHeader_Opening (sender, args);

                args.Cancel = tsic.Count == 0;
              }

            catch (Exception exception)
              {
                ExceptionRequest ("TreatmentHeaderGridWinCtrl.TreatmentCaseHeader_ContextMenuStrip_Opening: Exception opening context menu.", exception);
              }
          }

        /// <summary>
        /// Updates control.
        /// </summary>
        void UpdateControl (object sender, EventArgs args)
          {
            UpdateControl ();
          }

        bool UpdateControlActive = false;
        /// <summary>
        /// Updates control.
        /// </summary>
        void UpdateControl ()
          {
            if (UpdateControlActive) return;

            try
              {
                UpdateControlActive = true;
                SuspendLayout ();

                int bt_Size = Math.Max (bt_SizeMin.Width, bt_SizeMin.Height);
                int cb_Width = ClientSize.Width;

                if (VisibleTextBoxes)
                  {
                    // With text boxes shown, the buttons grow to the taller wrapper. Example:
                    // wrapper heights of 24 keep bt_Size at 36, and d = 0.5 * (36 - 24) = 6. Each
                    // wrapper is therefore shifted down 6 pixels to centre it beside its button.
                    bt_Size = Math.Max (bt_Size, Math.Max (bcl_Case.Height, bcl_Patient.Height));
                    // The width left for the wrappers: for a client width of 300 and dX of 4,
                    // BC_Width is 300 - 36 - 4 = 260.
                    int BC_Width = ClientSize.Width - bt_Size - dX;
                    int d = Math.Max (0, (0.5f * (bt_Size - bcl_Case.Height)).ToInt ());

                    bt_HeaderRequested.Location = new System.Drawing.Point (ClientRectangle.Left, ClientRectangle.Top);
                    bt_HeaderRequested.Size = new System.Drawing.Size (bt_Size, bt_Size);

                    bcl_Patient.Location = new System.Drawing.Point (bt_HeaderRequested.Right + dX, bt_HeaderRequested.Top + d);
                    bcl_Patient.Width = BC_Width;

                    bt_CaseHeaderRequested.Location = new System.Drawing.Point (bt_HeaderRequested.Left, bt_HeaderRequested.Bottom + dY);
                    bt_CaseHeaderRequested.Size = new System.Drawing.Size (bt_Size, bt_Size);

                    bcl_Case.Location = new System.Drawing.Point (bcl_Patient.Left, bt_CaseHeaderRequested.Top + d);
                    bcl_Case.Width = BC_Width;

                    // Each layout hides the combo box and moves it onto the case row, sized to the
                    // case text box.
                    cb_CaseHeaders.Visible = false;
                    cb_CaseHeaders.Location = bcl_Case.Location;
                    cb_CaseHeaders.Width = tb_Case.Width;

                    // Below 50 pixels of remaining width, only the buttons stay visible.
                    bcl_Patient.Visible = BC_Width >= 50;
                    bcl_Case.Visible = BC_Width >= 50;

                    // Changing Height raises SizeChanged, which UpdateControlActive blocks from
                    // re-entering this method.
                    Height = bcl_Case.Bottom;
                  }
                else
                  {
                    bt_HeaderRequested.Size = new System.Drawing.Size (bt_Size, bt_Size);
                    bt_CaseHeaderRequested.Size = new System.Drawing.Size (bt_Size, bt_Size);

                    bt_HeaderRequested.Location = new System.Drawing.Point (ClientRectangle.Left, ClientRectangle.Top);
                    
                    // Buttons only. With bt_Size 36 and dX 4, a width under 76 stacks the buttons
                    // vertically and makes the control 36 wide. A wider control places them side
                    // by side and makes it 2 * 36 + dY wide.
                    if (ClientSize.Width < 2 * bt_Size + dX)
                      {
                        bt_CaseHeaderRequested.Location = new System.Drawing.Point (bt_HeaderRequested.Left, bt_HeaderRequested.Bottom + dY);
                        cb_Width = bt_Size;
                      }
                    else
                      {
                        bt_CaseHeaderRequested.Location = new System.Drawing.Point (bt_HeaderRequested.Right + dX, bt_HeaderRequested.Top);
                        cb_Width = 2 * bt_Size + dY;
                      }

                    bcl_Patient.Visible = false;
                    bcl_Case.Visible = false;

                    // The control resizes itself to fit just the buttons, overriding the size it
                    // was given.
                    Size = new System.Drawing.Size (cb_Width, bt_CaseHeaderRequested.Bottom);
                  }
              }

            catch (Exception exception)
              {
                ExceptionRequest ("TreatmentCaseHeaderSelectorWinCtrl.UpdateControl: Exception updating controls location and size.", exception);
              }

            finally
              {
                ResumeLayout ();
                UpdateControlActive = false;
              }
          }

        /// <summary>
        /// Shown only when there is something to pick.
        /// </summary>
        void cb_CaseHeaders_Show (object sender, EventArgs e)
          {
            cb_CaseHeaders.Visible = cb_CaseHeaders.Items.Count > 0;
          }

        void cb_CaseHeaders_Hide (object sender, EventArgs e)
          {
            cb_CaseHeaders.Visible = false;
          }

        /// <summary>
        /// Ignores selection changes made by the header setter or by
        /// cb_CaseHeaders_UpdateSelectedIndex, so only user picks are handled. An index of -1 maps
        /// to the Null header.
        /// </summary>
        void cb_CaseHeaders_SelectedIndexChanged (object sender, EventArgs e)
          {
            if (TreatmentCaseHeaderActive || cb_CaseHeaders_UpdateSelectedIndex_Active) return;

            try
              {
                int si = cb_CaseHeaders.SelectedIndex;

                TreatmentCaseHeader tch;

                if (si >= 0) tch = cb_CaseHeaders.Items[si] as TreatmentCaseHeader;
                else tch = TreatmentCaseHeader.Null;

                if (TreatmentCaseHeaderSelected != null) 
                  {
                    TreatmentCaseHeaderEventArgs.TreatmentCaseHeader = tch;
                    TreatmentCaseHeaderSelected (this, TreatmentCaseHeaderEventArgs);
                  }
                else TreatmentCaseHeader = tch;

                // Hidden once the pick is handled, whichever path was taken.
                cb_CaseHeaders.Visible = false;
              }

            catch (Exception exception)
              {
                ExceptionRequest ("TreatmentCaseHeaderSelectorWinCtrl.cb_CaseHeaders_SelectedIndexChanged: Exception assigning TreatmentCaseHeader.", exception);
              }
          }
  }
}
