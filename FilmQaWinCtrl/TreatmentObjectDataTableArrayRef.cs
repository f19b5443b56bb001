/*
 * Keeps a list of DataTables and a selected index as a treatment object. It supports cloning and
 * recursive serialization through prefixed keys. The public property wraps the stored array in
 * ArrayReadOnlyScalar. Both setters raise change events, and the selected index is held inside the
 * array bounds on both read and write.
 */
using System;
using System.Data;
using System.IO.Compression;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
	[TreatmentToolPreference(typeof(TreatmentToolWinCtrl_ImageEditor))]
	public class TreatmentObjectDataTableArrayRef:
		TreatmentObject,
		ITreatmentObject,
		BasicsWinCtrl.IBitmapManagedArrayRef,
		Basics.IRecurSerializable,
		ICloneable,
		Basics.IChangeable,
		BasicsWinCtrl.IDataTableArrayRef
	{
		public TreatmentObjectDataTableArrayRef():
		base()
		{
		}

		public TreatmentObjectDataTableArrayRef
		(
		TreatmentObjectDataTableArrayRef From
		):
		base(From)
		{
			// Array.Clone copies only the array itself, so the clone and the source share the same
			// DataTable instances.
			DataTableArray_ = (DataTable[])From.DataTableArray_.Clone();
			DataTableSelectedIndex_ = From.DataTableSelectedIndex_;
		}
		
		public override void GetObjectData
		(
		string prefix,
		ISerializationInfo info, IStreamingContext context
		)
		{
			prefix += "_";

			// Keys are prefix_0 for base data, prefix_1 for the tables and prefix_2 for the index,
			// and SetObjectData reads the same keys.
			base.GetObjectData(prefix + 0.ToString(), info, context);
			info.AddSystemSerializableArray(prefix + 1.ToString(), DataTableArray_);
			// This writes the clamped getter value, not the raw field.
			info.AddValue(prefix + 2.ToString(), DataTableSelectedIndex);
		}

		public override void SetObjectData
		(
		string prefix,
		ISerializationInfo info, IStreamingContext context
		)
		{
			prefix += "_";

			base.SetObjectData(prefix + 0.ToString(), info, context);
			// The tables are restored before the index because the index setter clamps against the
			// current array length.
			DataTableArray = (ArrayReadOnlyScalar<System.Data.DataTable>)(info.GetSystemSerializableArray(prefix + 1.ToString()) as System.Data.DataTable[]);
			DataTableSelectedIndex = info.GetInt32(prefix + 2.ToString());
		}

		private DataTable[] DataTableArray_ = new DataTable[] {};
		public virtual ArrayReadOnlyScalar<DataTable> DataTableArray
		{
			get
			{
				return (ArrayReadOnlyScalar<DataTable>)DataTableArray_;
			}
			set
			{
				// Null is turned into an empty array, so DataTableArray.Length can always be read.
				if (value == null) value = new ArrayReadOnlyScalar<DataTable>(Array.Empty<DataTable>());
				DataTableArray_ = ~value;
				if (DataTableArrayChange != null) DataTableArrayChange(this, EventArgs.Empty);
			}
		}

		public virtual event EventHandler DataTableArrayChange;

		private int DataTableSelectedIndex_ = 0;
		public virtual int DataTableSelectedIndex
		{
			// Reading clamps a stale index: a stored 3 with two tables reads as 1, and with no
			// tables it reads as -1.
			get { return Math.Min(DataTableSelectedIndex_, DataTableArray.Length - 1); }
			set 
			{ 
				// Any negative value becomes -1, and values past the end become the last index.
				// The event fires only when the clamped value differs from the stored one.
				if (value < 0) value = -1;
				else if (value > DataTableArray.Length - 1) value = DataTableArray.Length - 1;
				if (DataTableSelectedIndex_ == value) return;
				DataTableSelectedIndex_ = value;
				if(DataTableSelectedIndexChanged != null) DataTableSelectedIndexChanged(this, EventArgs.Empty);
			}
		}

		public virtual event EventHandler DataTableSelectedIndexChanged;

		public override object Clone()
		{
			return new TreatmentObjectDataTableArrayRef(this);
		}
	}
}
