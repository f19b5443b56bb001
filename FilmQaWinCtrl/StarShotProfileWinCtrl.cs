/*
 * Charts the angular peak profiles of star shot data inside a unit-number chart, with an extra
 * button that toggles between raw color-channel values and values scaled to [0,1]. Changes to the
 * data or to the normalization flag only invalidate an event synchronizer, which later raises its
 * validation event and rebuilds the chart series through UpdateData. UpdateDataNow skips that
 * delay by cancelling the pending invalidation and rebuilding at once. The control also serializes
 * the chart state and the flag, maps Pause onto the synchronizer's enabled state, and adds a save
 * item to the chart's context menu each time it opens.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;
using Numerics;

using Steema.TeeChart;
using Steema.TeeChart.Styles;

using Resources;


namespace FilmQaWinCtrl
   {
   public class StarShotProfileWinCtrl : BaseControl, IStarShotDataRef, IRecurSerializable, IPausable, IGraphicsContentControl, IGraphicsContent
      {
      #region construction and destruction

      public StarShotProfileWinCtrl()
         {
         bt_NormalizeProfileData=new ButtonWinCtrl(Icons.PreDef.Empty);
         bt_NormalizeProfileData.ImagePadding=BaseControl.ButtonImagePadding;
         bt_NormalizeProfileData.PushButtonMode=false;

         unc_Profile=new UnitNumberChartWinCtrl();
         unc_Profile.LabelChart.Text="star shot peak profile";
         unc_Profile.DisplayMode=UnitNumberChartWinCtrl.DisplayModes.dataSaveable|UnitNumberChartWinCtrl.DisplayModes.referenceValue;
         // Inserting at index 0 puts the normalize toggle ahead of the chart's own bar buttons.
         unc_Profile.ButtonBarWinCtrl.ClientControls=unc_Profile.ButtonBarWinCtrl.ClientControls.InsertRange(0,bt_NormalizeProfileData);

         Controls_Add(unc_Profile);

         unc_Profile.ContextMenuStrip_Chart_Opening+=unc_Profile_ContextMenuStrip_Chart_Opening;

         Load+=this_Load;
         SizeChanged+=UpdateControl;
         Disposed+=this_Disposed;

         bt_NormalizeProfileData.Click+=bt_NormalizeProfileData_Click;

         // The synchronizer starts with the control's current Enabled state; Pause later reads and
         // writes that same state.
         es_Update=new EventSynchronizer();
         es_Update.Enabled=Enabled;
         es_Update.EnableOnInvalidation=false;
         es_Update.ValidationPeriod_ms=Update_ValidationPeriod_ms;
         es_Update.ValidationEvent+=es_Update_ValidationEvent;
         es_Update.Owner=this;
         ExceptionInvoker_Add(es_Update);

         // Sets the initial icon and tooltip to match the default flag value of true.
         UpdateButtons();
         }

      #endregion

      #region serialization

      const int ClassVersion=1;

      /// <summary>
      /// Keys are the prefix plus "_0" for the chart, "_10" for the version and "_11" for the flag;
      /// for prefix "p" that gives "p_0", "p_10", "p_11", and SetObjectData must read the same
      /// keys.
      /// </summary>
      public virtual void GetObjectData(string prefix,ISerializationInfo info,IStreamingContext context)
         {
         const string CN="GetObjectData";

         prefix+="_";
         unc_Profile.GetObjectData((prefix+0.ToString()),info,context);
         info.AddValue((prefix+10.ToString()),ClassVersion);
         info.AddValue((prefix+11.ToString()),NormalizeProfileData_);
         }

      /// <summary>
      /// Guards SetObjectData against being re-entered while a restore is in progress.
      /// </summary>
      bool SetObjectDataActive=false;

      public virtual void SetObjectData(string prefix,ISerializationInfo info,IStreamingContext context)
         {
         const string CN="SetObjectData";

         if(SetObjectDataActive)
            return;

         SetObjectDataActive=true;
         try
            {
            prefix+="_";
            unc_Profile.SetObjectData((prefix+0.ToString()),info,context);
            int classVersion=info.GetInt32(prefix+10.ToString());
            // Assigning through the property means a changed flag also refreshes the button and
            // invalidates the data.
            NormalizeProfileData=info.GetBoolean(prefix+11.ToString());
            }
         finally
            {
            SetObjectDataActive=false;
            }

         // After load a rebuild is requested even when the flag is unchanged, because the chart
         // state was replaced.
         if(Loaded)
            {
            InvalidateData();
            }
         }

      #endregion

      #region IGraphicsContent

      public void DrawContentToBitmap(Bitmap Bitmap,Rectangle BitmapTargetBound)
         {
         const string CN="DrawContentToBitmap";

         unc_Profile.DrawContentToBitmap(Bitmap,BitmapTargetBound);
         }

      public Size ContentSize
         { get { return unc_Profile.ContentSize; } }

      public Size SizeFromContentSize(Size ContentSize)
         { return unc_Profile.SizeFromContentSize(ContentSize); }

      #endregion

      #region IStarShotDataRef: starshot data

      StarShotData StarShotData_;

      public StarShotData StarShotData
         {
         get { return StarShotData_; }
         // The comparison is by reference, so assigning the same instance again triggers nothing
         // even if its contents changed; UpdateDataNow forces a rebuild in that case.
         set { if(!ReferenceEquals(StarShotData_,value)) {StarShotData_=value; InvalidateData(); StarShotDataChanged?.Invoke(this,EventArgs.Empty);} }
         }

      public event EventHandler StarShotDataChanged;

      #endregion

      #region pause

      public bool Pause
         {
         // Pause is the inverse of the synchronizer's Enabled, and PauseChanged forwards
         // subscriptions to its EnabledChanged, so handlers receive the synchronizer as sender.
         get { return !es_Update.Enabled; }
         set { es_Update.Enabled=!value; }
         }

      public event EventHandler PauseChanged
         {
         add { es_Update.EnabledChanged+=value; }
         remove { es_Update.EnabledChanged-=value; }
         }

      #endregion

      #region NormalizeProfileData

      /// <summary>
      /// Delay between an invalidation and the rebuild, so several quick changes lead to one chart
      /// update.
      /// </summary>
      const int Update_ValidationPeriod_ms=233;

      bool NormalizeProfileData_=true;

      public bool NormalizeProfileData
         {
         get { return NormalizeProfileData_; }
         set
            {
            // Assigning the current value does nothing, so no redraw and no change event.
            if(NormalizeProfileData_==value)
               return;

            NormalizeProfileData_=value;
            UpdateButtons();
            InvalidateData();
            NormalizeProfileDataChanged?.Invoke(this,EventArgs.Empty);
            }
         }

      public event EventHandler NormalizeProfileDataChanged;

      void UpdateButtons()
         {
         var img_NormalizeProfileData=(NormalizeProfileData?Icons.PreDef.ProfileMinMaxNormalized:Icons.PreDef.ProfileMinMax).ToBitmap(ComboBoxItemIconSize);
         var txt_NormalizeProfileData="Normalize profile function values to [0,1]\n"+"Click to toggle between normalized data and color channel value data.\n\n"+"Selected: "+(NormalizeProfileData?"Normalized data":"Color channel data");

         // Icon and tooltip text are built first, and only the assignment to the button runs
         // inside InvokeSmart.
         InvokeSmart((EventHandler)((ss,ee)=>
            {
            bt_NormalizeProfileData.Image=img_NormalizeProfileData;
            bt_NormalizeProfileData.ToolTip_Caption=txt_NormalizeProfileData;
            }));
         }

      #endregion

      #region public properties

      public UnitNumberChartWinCtrl UnitNumberChartWinCtrl
         { get { return unc_Profile; } }

      #endregion

      #region private properties

      UnitNumberChartWinCtrl unc_Profile;
      ButtonWinCtrl bt_NormalizeProfileData;

      #endregion

      #region private methods

      void UpdateControl()
         {
         // Called on Load and on every SizeChanged so the chart always fills the client area.
         unc_Profile.Size=ClientSize;
         }

      void UpdateControl(object s,EventArgs e)
         {
         UpdateControl();
         }

      #endregion

      #region data display

      void InvalidateData()
         {
         es_Update.Invalidate();
         }

      void UpdateData()
         {
         const string CN="UpdateData";

         StarShotData sd=StarShotData;

         // prepare chart

         unc_Profile.DataSource_Clear();
         // The y unit and labels follow the flag: reduced units when normalized, color-channel
         // units otherwise.
         unc_Profile.DataSource_Label("Star shot profile",UnitSystem[UnitId.Angle],NormalizeProfileData?UnitSystem[UnitId.Reduced]:UnitSystem[UnitId.ColorChannel],"rotation angle",NormalizeProfileData?"normalized profile":"color profile","α",NormalizeProfileData?"norm":"col");

         // prepare chart data

         if(sd?.Profiles.LengthSafe()>=2)
            {
            // Reached only when there are at least two profiles; with null data or fewer profiles
            // the chart is left cleared but labeled, and DataSource_Update is not called.
            var psx=new List<PointerStyles>();
            // One leading entry, then exactly one entry per series added below, so the list stays
            // aligned with the series order.
            psx.Add(PointerStyles.Nothing);

            // Index 0 is labeled "inner", 1 "outer", and every later index clamps to the empty
            // label, e.g. i=3 gives " path".
            var lbz=new string[]{"inner","outer",""};

            double[] vsy;
            for(int i=0;i<sd.Profiles.Length;i++)
               {
               // Profiles with no x values add neither a series nor a pointer entry, keeping the
               // two lists aligned.
               if(sd.Profiles[i].x.LengthSafe()>0)
                  {
                  vsy=sd.Profiles[i].y;
                  if(NormalizeProfileData)
                     vsy=vsy.ToRange().ScaleTo01(vsy.CloneSmart());

                  // Line series drawn with width 2 and a solid dash; the point series below pass
                  // true instead of false for the fourth argument.
                  unc_Profile.DataSource_Value(lbz[i.Min(lbz.Length-1)]+" path",sd.Profiles[i].x,vsy,false,2,DashStyle.Solid);
                  psx.Add(PointerStyles.Nothing);
                  }
               }

            // A 360 degree window starting at ProfileStartAngleDeg, e.g. [90,450] for a start of
            // 90; peak angles are mapped through it so they sit in the same window as the path.
            IRangeScalar Period=new RangeScalar(0,360).Shift(sd.ProfileStartAngleDeg);
            for(int i=0;i<sd.Profiles.Length;i++)
               {
               if(sd.Profiles[i].x.LengthSafe()>0)
                  {
                  // Dark-color star shots plot the minima, all others the maxima.
                  vsy=(sd.UseDarkColor?sd.Profiles[i].MinData:sd.Profiles[i].MaxData).Convert((mmdx)=>mmdx.y);
                  if(NormalizeProfileData)
                     vsy=sd.Profiles[i].y.ToRange().ScaleTo01(vsy.CloneSmart());

                  unc_Profile.DataSource_Value(lbz[i.Min(lbz.Length-1)]+" points",(sd.UseDarkColor?sd.Profiles[i].MinData:sd.Profiles[i].MaxData).Convert((mmdx)=>Period.PeriodicValueInRange(mmdx.x)),vsy,true);

                  // Point series get the value -1 instead of Nothing, so they are drawn with
                  // visible pointers while path series are not.
                  psx.Add(unchecked((PointerStyles)(-1)));
                  }
               }

            unc_Profile.PointerStyles=psx.ToArray();

            unc_Profile.PointerMode=UnitNumberChartWinCtrl.PointerModes.dataPointers;

            unc_Profile.DataSource_Update();
            }
         }

      void UpdateData_ClearAll()
         {
         InvokeSmart((EventHandler)((s,e)=>
            {
            unc_Profile.DataSource_ValueClear();
            }));
         }

      #endregion

      #region event handlers

      // this

      bool UpdateDataNowActive=false;
      /// <summary>
      /// The flag stops a nested call from rebuilding again while a rebuild is running.
      /// </summary>
      public void UpdateDataNow()
         {
         if(UpdateDataNowActive)
            return;
         UpdateDataNowActive=true;
         try
            {
            // Cancelling first keeps a pending timed update from repeating the rebuild just done
            // here.
            es_Update.CancelInvalidation();
            UpdateData();
            }
         finally
            {
            UpdateDataNowActive=false;
            }
         }

      void this_Load(object sender,EventArgs e)
         {
         const string CN="this_Load";

         UpdateControl();
         }

      void this_Disposed(object sender,EventArgs e)
         {
         // Null check and reset let a repeated Disposed event pass without disposing twice.
         if(es_Update!=null)
            {
            if(!es_Update.Disposed)
               es_Update.Dispose();
            es_Update=null;
            }
         }

      // BitmapManaged

      void BitmapManaged_BitmapChanged(object sender,EventArgs args)
         {
         InvalidateData();
         }

      // update synchronizer

      EventSynchronizer es_Update;

      void es_Update_ValidationEvent(object sender,EventArgs e)
         {
         const string CN="es_Update_ValidationEvent";

         try
            {
            // Any exception thrown during the rebuild is caught and dropped here, so it does not
            // propagate out of the validation event.
            System.Threading.Thread.Sleep(10);
      
            UpdateData();
            }
         catch
            {
            }
         }

      #endregion

      #region BarButtons and MenuItems

      void bt_NormalizeProfileData_Click(object sender,EventArgs e)
         {
         NormalizeProfileData=!NormalizeProfileData;
         }

      /// <summary>
      /// pos is clamped into [0,Count], e.g. -1 becomes 0; the return value is how many items were
      /// inserted.
      /// </summary>
      public int AddMenuItem_StarShotData(ToolStripItemCollection tsic,int pos)
         {
         int Count=tsic.Count;
         pos=pos.Max(0).Min(Count);

         tsic.Insert(pos++,ToolStripMenuItemNew(Icons.PreDef.StarShot.ToBitmap(ToolStripMenuItemIconSize).Overlay(Icons.PreDef.DiskSave.ToBitmap(ToolStripMenuItemIconSize),0.5f,ContentAlignment.BottomLeft),"Save starshot data",(ss,ee)=>
            {
            const string CN="AddMenuItem_StarShotData";

            try
               {
               ProgressStatusRequest("Accessing file dialog ...");

               var sfd=FileDialogsFilmQa.StarShotDataFileSaveDialog;
               if(sfd.ShowDialog()==DialogResult.OK)
                  {
                  // Processes pending paints of the control once the dialog has closed, before the
                  // file is written.
                  Update();

                  var ssd=StarShotData;

                  string fileName=sfd.FileName;

                  RecurSerializable.SerializeToFile(fileName,ssd);

                  // The next save dialog opens in the folder of the last saved file.
                  sfd.InitialDirectory=Path.GetDirectoryName(fileName);
                  ProgressStatusRequest("Starshot data written to '"+sfd.FileName+"'.");
                  }
               }
            catch(Exception exc)
               {
               ExceptionRequest(GetType().Name+"."+CN+": Exception saving profile data.",exc);
               }

            },false,StarShotData!=null,"Saves star shot data as binary file."));

         return tsic.Count-Count;
         }

      void unc_Profile_ContextMenuStrip_Chart_Opening(object sender,CancelEventArgs e)
         {
         ToolStripItemCollection tsic=(sender as ContextMenuStrip).Items;
         // The save item is placed right after the "Save table" entry, and
         // AddMenuItem_StarShotData clamps the position into the list.
         int pos=ToolStripItemIdxFromText("Save table",tsic)+1;
         // A new item is inserted each time the menu opens.
         pos+=AddMenuItem_StarShotData(tsic,pos);
         }

      #endregion
      }
   }
