using System;

using System.Linq;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
	{
	/// <summary>
	/// Implements user control holding a reference to TreatmentObject.
	/// </summary>
	public class BaseControlTreatmentObjectRef : BaseControl , ITreatmentObjectRef
		{
		#region IRecurSerializable implementation

		/// <summary>
		/// Recursively writes configuration information into 'info'.
		/// </summary>
		/// <remarks>
		/// NOTE: Sequence of parameters written to info must be compatible with SetObjectData ( ... ).
		///       See explanation in UserInterfaceItem.GetObjectData for recursive call of base implementation.
		/// </remarks>
		public virtual void GetObjectData ( string prefix ,
			ISerializationInfo info , IStreamingContext context )
			{
			// Keys are the prefix, an underscore and a position digit; SetObjectData has to use
			// the same keys, or the stored object is not found.
			prefix += "_";
			info.AddValue ( prefix + 1.ToString () , TreatmentObject_ );
			}

		/// <summary>
		/// Recursively restores all parameters that were written by GetObjectData ( ... )
		/// from 'info'.
		/// </summary>
		public virtual void SetObjectData ( string prefix ,
			ISerializationInfo info , IStreamingContext context )
			{
			prefix += "_";
			TreatmentObject_ = info.GetValue ( prefix + 1.ToString () ,
				typeof ( ITreatmentObject ) ) as ITreatmentObject;
			}

		#endregion IRecurSerializable implementation

		//---------------------------------------------------------------------

		/// <summary>
		/// Gets or sets a reference to a TreatmentObject.
		/// </summary>
		public ITreatmentObject TreatmentObject
			{
			get
				{
				return ( TreatmentObject_ );
				}
			set
				{
				// Has to be set here remember if assignment is initiated
				// within from within TreatmentObject_ ...
				if ( TreatmentObjectActive )
					return;

				// TreatmentObjectActive blocks re-entrant assignment from TreatmentObjectChange
				// handlers; unlike the case reference, no events of the object are hooked here.
				lock ( DataLock )
					{
					TreatmentObjectActive = true;
					try
						{
						TreatmentObject_ = value;

						if ( TreatmentObjectChange != null )
							TreatmentObjectChange ( this , EventArgs.Empty );
						}
					catch ( Exception Exc )
						{
						// Handler failures are reported and swallowed; the new value stays
						// assigned even when a handler fails.
						ExceptionRequest ( "BaseControlTreatmentObject.set_TreatmentObject: Exception assigning TreatmentObject data." , Exc );
						}
					finally
						{
						TreatmentObjectActive = false;
						}
					}
				}
			}

		public event EventHandler TreatmentObjectChange;

		private ITreatmentObject TreatmentObject_ = null;

		private bool TreatmentObjectActive = false;
		private object DataLock = new object ();

		//---------------------------------------------------------------------
		}
	}
