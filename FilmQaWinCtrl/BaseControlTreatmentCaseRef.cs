/*
 * Holds one treatment case for a control and re-raises the case's bitmap, dependence, array,
 * object and selection events through the control's own events, with the control as sender.
 * Assigning TreatmentCase detaches every handler from the previous case and attaches them to the
 * new one. It also follows the case's selected treatment object, so that object's bitmap selection
 * changes are forwarded as well. Configuration serialization is present but empty, so no state of
 * this class is written or restored.
 */
using System;

using System.Linq;
using System.Windows.Forms;

using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
	{
	/// <summary>
	/// Implements user control holding a reference to TreatmentCase.
	/// </summary>
	public class BaseControlTreatmentCaseRef : BaseControl, ITreatmentCaseRef, IRecurSerializable
		{
		protected static IconSize ComboBoxIconSize { get => ComboBoxItemIconSize; }

		/// <summary>
		/// Writes nothing, so a derived control that overrides this has no base keys to stay
		/// compatible with.
		/// </summary>
		public virtual void GetObjectData ( string prefix ,
			ISerializationInfo info , IStreamingContext context )
			{
			}
		public virtual void SetObjectData ( string prefix ,
			ISerializationInfo info , IStreamingContext context )
			{
			}

		//---------------------------------------------------------------------

		/// <summary>
		/// Gets or sets a reference to a TreatmentCase.
		/// </summary>
		public virtual ITreatmentCase TreatmentCase
			{
			get
				{
				return ( TreatmentCase_ );
				}
			// An assignment made while this setter is already running, for example by a
			// TreatmentCaseChange handler or by the case itself, is ignored by the
			// TreatmentCaseActive check. The flag is set inside the lock and cleared in finally,
			// so after an exception a later assignment still goes through.
			set
				{
				// Has to be set here remember if assignment is initiated
				// within from within TreatmentCase_ ...
				if ( TreatmentCaseActive )
					return;

				lock ( DataLockCase )
					{
					TreatmentCaseActive = true;
					try
						{
						// Handlers must come off the old case before the field is overwritten,
						// otherwise the old case would keep calling into this control.
						TreatmentCaseDisconnect();

						TreatmentCase_ = value;

						// Connect works on the new value, so a null value leaves nothing attached,
						// and the selected object is then cleared below.
						TreatmentCaseConnect();
						if ( TreatmentCase_ != null )
							SelectedTreatmentObject = TreatmentCase_.SelectedTreatmentObject;
						else
							SelectedTreatmentObject = null;

						// Raised last, after the handlers and the selected object match the new
						// case, so listeners see a consistent state.
						if ( TreatmentCaseChange != null )
							TreatmentCaseChange ( this , EventArgs.Empty );
						}
					catch ( Exception Exc )
						{
						// Any exception during the swap goes to ExceptionRequest instead of
						// propagating to the caller.
						ExceptionRequest ( "BaseControlTreatmentCase.set_TreatmentCase: Exception assigning TreatmentCase data." , Exc );
						}
					finally
						{
						TreatmentCaseActive = false;
						}
					}
				}
			}

		ITreatmentCase TreatmentCase_;

		public virtual event EventHandler TreatmentCaseChange;

		/// <summary>
		/// True only while the TreatmentCase setter runs; it guards against re-entrant assignment.
		/// </summary>
		private bool TreatmentCaseActive = false;
		private object DataLockCase = new object ();

		//---------------------------------------------------------------------

		/// <summary>
		/// Gets or sets a reference to the selected TreatmentObject.
		/// </summary>
		private ITreatmentObject SelectedTreatmentObject
			{
			get
				{
				return ( SelectedTreatmentObject_ );
				}
			// Moves the bitmap-selection handler from the old object to the new one; reassigning
			// the same object removes and then re-adds it, leaving one subscription.
			set
				{
				if ( SelectedTreatmentObject_ != null )
					{
					SelectedTreatmentObject_.BitmapManagedSelectedIndexChanged -=
						TreatmentCase_SelectedTreatmentObject_BitmapManagedSelectedIndexChanged;
					}

				SelectedTreatmentObject_ = value;

				if ( SelectedTreatmentObject_ != null )
					{
					SelectedTreatmentObject_.BitmapManagedSelectedIndexChanged +=
						TreatmentCase_SelectedTreatmentObject_BitmapManagedSelectedIndexChanged;
					}
				}
			}

		ITreatmentObject SelectedTreatmentObject_;

		//---------------------------------------------------------------------

		/// <summary>
		/// Implements <see cref="ITreatmentObjectBitmapMangedArrayRef"/>
		/// <see cref="BaseControlTreatmentObjectContainer.TreatmentObjectBitmapChanged"/>.
		/// </summary>
		public event TreatmentCaseBitmapEventHandler TreatmentCaseTObjBitmapChanged;

		/// <summary>
		/// Implements <see cref="ITreatmentObjectBitmapMangedArrayRef"/>
		/// <see cref="BaseControlTreatmentObjectContainer.TreatmentObjectBitmapSelectedChanged"/>.
		/// </summary>
		public event EventHandler TreatmentCaseTObjSelectedBitmapSelectedChanged;

		/// <summary>
		/// Implements <see cref="ITreatmentObjectBitmapMangedArrayRef"/>
		/// <see cref="BaseControlTreatmentObjectContainer.TreatmentObjectDependenceChanged"/>.
		/// </summary>
		public event TreatmentCaseDependenceEventHandler TreatmentCaseTObjDependenceChanged;

		/// <summary>
		/// Implements <see cref="ITreatmentObjectBitmapMangedArrayRef"/>
		/// <see cref="BaseControlTreatmentObjectContainer.TreatmentObjectBitmapManagedArrayChanged"/>.
		/// </summary>
		public event TreatmentCaseTreatmentObjectEventHandler TreatmentCaseTObjBitmapManagedArrayChanged;

		/// <summary>
		/// Implements <see cref="ITreatmentObjectContainerClientWinCtrl"/>
		/// <see cref="BaseControlTreatmentObjectContainer.TreatmentObjectChanged"/>.
		/// </summary>
		public event EventHandler TreatmentCaseTObjChanged;

		public event EventHandler TreatmentCaseSelectedIndexChanged;

		//---------------------------------------------------------------------

		/// <summary>
		/// Common disconnect for TreatmentCase changes.
		/// </summary>
		private void TreatmentCaseDisconnect ()
			{
			// Mirrors TreatmentCaseConnect event for event; both must list the same five events
			// and the exception requester registration, or handlers would be left behind or lost.
			if ( TreatmentCase_ != null )
				{
				// A case that can request exceptions is registered with this control's exception
				// invoker only while it is connected.
				if ( TreatmentCase_ is IExceptionRequester )
					ExceptionInvoker_Remove ( TreatmentCase_ as IExceptionRequester );

				TreatmentCase_.TObjBitmapChanged -=
					TreatmentCase_TObjBitmapChanged;
				TreatmentCase_.TObjDependenceChanged -=
					TreatmentCase_TObjDependenceChanged;
				TreatmentCase_.TObjBitmapManagedArrayChanged -=
					TreatmentCase_TObjBitmapManagedArrayChanged;
				TreatmentCase_.TObjChanged -=
					TreatmentCase_TObjChanged;
				TreatmentCase_.SelectedIndexChange -=
					TreatmentCase_SelectedIndexChange;
				}
			}

		/// <summary>
		/// Common connect for TreatmentCase changes.
		/// </summary>
		private void TreatmentCaseConnect ()
			{
			if ( TreatmentCase_ != null )
				{
				if ( TreatmentCase_ is IExceptionRequester )
					ExceptionInvoker_Add ( TreatmentCase_ as IExceptionRequester );

				TreatmentCase_.TObjBitmapChanged +=
					TreatmentCase_TObjBitmapChanged;
				TreatmentCase_.TObjDependenceChanged +=
					TreatmentCase_TObjDependenceChanged;
				TreatmentCase_.TObjBitmapManagedArrayChanged +=
					TreatmentCase_TObjBitmapManagedArrayChanged;
				TreatmentCase_.TObjChanged +=
					TreatmentCase_TObjChanged;
				TreatmentCase_.SelectedIndexChange +=
					TreatmentCase_SelectedIndexChange;
				}
			}

		/// <summary>
		/// Each forwarder below replaces the sender with this control and passes the arguments on
		/// unchanged; nothing is raised when there are no subscribers.
		/// </summary>
		private void TreatmentCase_TObjBitmapChanged ( object sender , TreatmentCaseBitmapEventArgs args )
			{
			if ( TreatmentCaseTObjBitmapChanged != null )
				TreatmentCaseTObjBitmapChanged ( this , args );
			}

		private void TreatmentCase_TObjDependenceChanged ( object sender ,
			TreatmentCaseDependenceEventArgs args )
			{
			if ( TreatmentCaseTObjDependenceChanged != null )
				TreatmentCaseTObjDependenceChanged ( this , args );
			}

		private void TreatmentCase_TObjBitmapManagedArrayChanged ( object sender ,
			TreatmentCaseTreatmentObjectEventArgs args )
			{
			if ( TreatmentCaseTObjBitmapManagedArrayChanged != null )
				TreatmentCaseTObjBitmapManagedArrayChanged ( this , args );
			}

		private void TreatmentCase_TObjChanged ( object sender , EventArgs args )
			{
			if ( TreatmentCaseTObjChanged != null )
				TreatmentCaseTObjChanged ( this , args );
			}

		private void TreatmentCase_SelectedIndexChange ( object sender , EventArgs args )
			{
			// The selected object is refreshed before the event is raised, so subscribers already
			// get that object's bitmap selection changes.
			SelectedTreatmentObject = 
				TreatmentCase_ != null ? 
				TreatmentCase_.SelectedTreatmentObject : null;
			if ( TreatmentCaseSelectedIndexChanged != null )
				TreatmentCaseSelectedIndexChanged ( this , args );
			}

		/// <summary>
		/// Fires only for whichever object SelectedTreatmentObject holds at the moment, since the
		/// handler is moved along with it.
		/// </summary>
		private void TreatmentCase_SelectedTreatmentObject_BitmapManagedSelectedIndexChanged ( object sender , EventArgs args )
			{
			if ( TreatmentCaseTObjSelectedBitmapSelectedChanged != null )
				TreatmentCaseTObjSelectedBitmapSelectedChanged ( this , args );
			}

		//---------------------------------------------------------------------
		}
	}
