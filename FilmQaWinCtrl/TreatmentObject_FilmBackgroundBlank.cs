/*
 * Optionally equalizes a film scan by one color channel; it applies no other background
 * correction. The context menu sets the channel and the factor through private properties, and
 * each property raises ContentChanged only when its value actually changes. CorrectBackground
 * reads both values under a lock. It rescales every pixel of the managed 64-bit bitmap so that the
 * chosen channel lands on the factor times the channel maximum, then assigns the bitmap back.
 * Serialization, the copy constructor and Clone all carry the channel and the factor.
 */
using BasicsWinCtrl;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace FilmQaWinCtrl
{
	[LicenseProvider(typeof(Basics.BaseLicenseProvider))]
	[Description("Empty background, no compensation of scanner effects.")]
	[DisplayName("Background (none)")]
	public class TreatmentObject_FilmBackgroundBlank : TreatmentObject, ITreatmentObject_FilmBackground, BasicsWinCtrl.IContextMenuStripItemsRef
	{
		public static System.Drawing.Icon Icon {
			get { return Resources.Icons.PreDef.DocFilm; }
		}
		
		#region Treatment

		// Treatment parameters
		BasicsWinCtrl.BitmapRegionSelector BitmapRegion_ = new BasicsWinCtrl.BitmapRegionSelector { Frame = new System.Drawing.RectangleF(0f, 0f, float.MaxValue, float.MaxValue), Shape = BasicsWinCtrl.BitmapRegionSelector.Shapes.ellipse };
		/// <summary>
		/// With none, CorrectBackground leaves bitmaps unchanged, so a new instance starts
		/// inactive.
		/// </summary>
		BasicsWinCtrl.ColorChannel EquilibrationChannel_ = BasicsWinCtrl.ColorChannel.none;
		/// <summary>
		/// Fraction of Color64.ColorChannelMax that each pixel's chosen channel is scaled to.
		/// </summary>
		float EquilibrationFactor_ = 0.50f;
		object DataLock = new object();
		/// <summary>
		/// Factors offered in the context menu, 0.1 to 0.9 in steps of 0.1.
		/// </summary>
		static float[] EquilibrationFactorPreDef = new float[] { 0.10f, 0.20f, 0.30f, 0.40f, 0.50f, 0.60f, 0.70f, 0.80f, 0.90f };

		// Constructor(s)
		public TreatmentObject_FilmBackgroundBlank()
		{
		}
		/// <summary>
		/// DataLock is not copied; the new object gets its own lock from the field initializer.
		/// </summary>
		public TreatmentObject_FilmBackgroundBlank(TreatmentObject_FilmBackgroundBlank From)
			: base(From)
		{
			EquilibrationFactor_ = From.EquilibrationFactor_;
			EquilibrationChannel_ = From.EquilibrationChannel_;
		}

		// Serialization
		public override void GetObjectData(string prefix, Basics.ISerializationInfo info, Basics.IStreamingContext context)
		{
			prefix += "_";
			// The base data is stored under "<prefix>_1" and the channel under "<prefix>_9". The
			// int[] marker under "<prefix>_10" holds the version; from version 1 on the factor
			// follows under "<prefix>_11". SetObjectData must read the same keys.
			base.GetObjectData(prefix + 1.ToString(), info, context);
			// The enum is stored as its int value, and SetObjectData casts it back.
			info.AddValue(prefix + 9.ToString(), (int)EquilibrationChannel_);
			info.AddValue(prefix + 10.ToString(), new int[] { 1 });
			info.AddValue(prefix + 11.ToString(), EquilibrationFactor_);
		}

		public override void SetObjectData(string prefix, Basics.ISerializationInfo info, Basics.IStreamingContext context)
		{
			prefix += "_";
			base.SetObjectData(prefix + 1.ToString(), info, context);
			EquilibrationChannel_ = (BasicsWinCtrl.ColorChannel)info.GetInt32(prefix + 9.ToString());
			// Older data has no version marker and no factor, and keeps the factor the object
			// has.
			object Data = info.GetValue(prefix + 10.ToString(), typeof(object));
			// Only an int[] marker whose first element is at least 1 makes the factor get read;
			// any other stored value leaves the factor as it is.
			if (Data is int[] && (Data as int[])[0] >= 1)
				EquilibrationFactor_ = info.GetSingle(prefix + 11.ToString());
		}

		// Parameters
		private BasicsWinCtrl.ColorChannel EquilibrationChannel
		{
			get { return EquilibrationChannel_; }
			set
			{
				// This skips ContentChanged when the menu re-selects the channel that is already
				// set.
				if (EquilibrationChannel_.Equals(value))
					return;
				EquilibrationChannel_ = value;
                ContentChanged?.Invoke(this, System.EventArgs.Empty);
			}
		}
		private float EquilibrationFactor
		{
			get { return EquilibrationFactor_; }
			set
			{
				if (EquilibrationFactor_.Equals(value)) 
					return;
				EquilibrationFactor_ = value;
				ContentChanged?.Invoke(this, System.EventArgs.Empty);
			}
		}

		// Context menu
		public System.Windows.Forms.ToolStripItem[] ContextMenuStripItems(System.Windows.Forms.ToolStripItem sender)
		{
			var items = new System.Windows.Forms.ToolStripItem[] { };
			// Menu order of the channel entries; none comes first.
			BasicsWinCtrl.ColorChannel[] ccs = new BasicsWinCtrl.ColorChannel[] { BasicsWinCtrl.ColorChannel.none, BasicsWinCtrl.ColorChannel.blue, BasicsWinCtrl.ColorChannel.green, BasicsWinCtrl.ColorChannel.red };
			var tsmiEquilibration = BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(
				BasicsWinCtrl.ClassExtensions.ToIconColorRatio(EquilibrationChannel).ToBitmap(ToolStripMenuItemIconSize), "Equilibration color channel");
			tsmiEquilibration.DropDownItems.AddRange(Basics.ClassExtensions.Convert(ccs,
				ccx =>
				{
					// Exactly one of the two conditional strings is non-empty, so none reads "No
					// equilibration" and the others read "Equalibrate <channel> channel".
					var tsmi = BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(
						ccx.ToIconColorRatio().ToBitmap(ToolStripMenuItemIconSize),
						(!ccx.Equals(BasicsWinCtrl.ColorChannel.none) ? "Equalibrate " + ccx.DisplayName() + " channel" : "" ) +
						(ccx.Equals(BasicsWinCtrl.ColorChannel.none) ? "No equilibration" : ""),
						(object sss, System.EventArgs eee) => EquilibrationChannel = ccx,
						EquilibrationChannel.Equals(ccx)
					);
					tsmi.ToolTipText = "Equalibrates based on '" + ccx.DisplayName() + "' channel, i.e. '" + ccx.DisplayName() + "' value is proportional to film thickness.\n" +
						"GafChromic EBT2 film carries thickness signal in the " + BasicsWinCtrl.ColorChannel.blue.DisplayName() + " channel.";
					return tsmi;
				}
			));
			items = Basics.ClassExtensions.Append(items, new System.Windows.Forms.ToolStripItem[] { tsmiEquilibration });
			Basics.IUnitCast unit_EquilibrationFactor =
				Basics.UnitSystem.Default[Basics.UnitId.ColorChannel].Standard;
			// Its sub-items show the predefined factors as unit strings. The click handler parses
			// the clicked item's Text back to SI with the same unit, so the formatting must
			// round-trip.
			var tsmiEquilFactor = BasicsWinCtrl.BaseControl.ToolStripMenuItemNew(
				"Equilibration factor"
			);
			tsmiEquilFactor.ToolTipText = "Equalibrates based on normalized '" + EquilibrationChannel.DisplayName() + "' channel using specified equalibration factor as pseudo average factor.";
			tsmiEquilFactor.DropDownItems.AddRange(BasicsWinCtrl.BaseControl.ToolStripMenuItemsFromNames(
				Basics.ClassExtensions.Convert(EquilibrationFactorPreDef, fx => Basics.Unit.UnitStringFromSI(fx, unit_EquilibrationFactor)),
				Basics.Unit.UnitStringFromSI(EquilibrationFactor, unit_EquilibrationFactor),
				(ss, ee) => EquilibrationFactor = (float)Basics.Unit.SI_FromUnitString((ss as System.Windows.Forms.ToolStripItem).Text, unit_EquilibrationFactor)
			));
			items = Basics.ClassExtensions.Append(items, new System.Windows.Forms.ToolStripItem[] { tsmiEquilFactor });
			return items;
		}
		#endregion

		#region ITreatmentObject_FilmBackground
		public void CorrectBackground(BasicsWinCtrl.BitmapManaged BitmapManaged)
		{
			// This serializes corrections on one instance; the property setters do not take this
			// lock.
			lock (DataLock)
			{
				// Target channel value, for example 0.5 × ColorChannelMax when the factor is 0.5.
				float equilRef = EquilibrationFactor * (float)BasicsWinCtrl.Color64.ColorChannelMax;
				Func<BasicsWinCtrl.Color64, int> equilVal;
				switch (EquilibrationChannel)
				{
					// The return happens before the bitmap is touched, so an inactive setting does
					// no pixel work.
					case BasicsWinCtrl.ColorChannel.none:
						return;
					case BasicsWinCtrl.ColorChannel.blue:
						equilVal = cx => cx.B;
						break;
					case BasicsWinCtrl.ColorChannel.green:
						equilVal = cx => cx.G;
						break;
					case BasicsWinCtrl.ColorChannel.red:
						equilVal = cx => cx.R;
						break;
					// Any channel outside the three handled ones is treated like none.
					default:
						return;
				}
				BasicsWinCtrl.IBitmap64 bitmapManaged64 = BitmapManaged.Bitmap64;
				int bitmapManaged64Height = bitmapManaged64.Height();
				int bitmapManaged64Width = bitmapManaged64.Width();
				for (int h = 0; h < bitmapManaged64Height; h++)
					for (int w = 0; w < bitmapManaged64Width; w++)
						bitmapManaged64[w, h] = bitmapManaged64[w,h].Scale( equilRef / equilVal(bitmapManaged64[w,h]) );
				// Assigning Bitmap64 needs ReadOnly cleared; the caller's previous flag is
				// restored afterwards.
				bool hasReadOnly = BitmapManaged.ReadOnly;
				BitmapManaged.ReadOnly = false;
				BitmapManaged.Bitmap64 = bitmapManaged64;
				BitmapManaged.ReadOnly = hasReadOnly;
			}
		}


		/// <summary>
		/// Claims the whole plane as compensatable, since the correction covers every pixel.
		/// </summary>
		public Rectangle BitmapRegionCompensatable
		{
			get { return new Rectangle(0, 0, int.MaxValue, int.MaxValue); }
		}

		/// <summary>
		/// Accepts every source unconditionally.
		/// </summary>
		public bool ApplicableToSource(BasicsWinCtrl.SourceInfo SourceInfo)
		{
			return true;
		}
		#endregion

		#region IBitmapManagedArrayRef

		/// <summary>
		/// Raised by the EquilibrationChannel and EquilibrationFactor setters on real changes.
		/// </summary>
		public override event System.EventHandler ContentChanged;

		#endregion

		#region ICloneable
		/// <summary>
		/// Goes through the copy constructor, so the clone has the same channel and factor but its
		/// own lock.
		/// </summary>
		public override object Clone()
		{
			return new TreatmentObject_FilmBackgroundBlank(this);
		}
		#endregion
	}
}
