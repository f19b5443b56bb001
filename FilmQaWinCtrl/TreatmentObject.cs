/*
 * Base treatment object that keeps a list of typed dependences, each holding another treatment
 * object, and reports their changes as events that carry the dependence index. The Dependence
 * setter is the single place where the list is replaced: it unhooks the old entries, hooks the new
 * ones, and through each entry's ObjChanging/ObjChanged pair moves the ContentChanged subscription
 * from the old held object to the new one. A shared static command invoker, created on first use,
 * updates one status strip item that shows the number of background tasks and offers a menu to
 * cancel them. Serialization writes the base component under a prefixed key, followed by the
 * dependence fields. A companion attribute lists which treatment object types a client control
 * accepts.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using Basics;
using BasicsWinCtrl;
using Resources;

namespace FilmQaWinCtrl
{

	/// <summary>
	/// TreatmentObject base class.
	/// </summary>
	[TreatmentToolPreference(typeof(TreatmentToolWinCtrl_ImageEditor))]
	public class TreatmentObject : BitmapManagedArrayRef, ITreatmentObject
	{
		// BitmapManagedCommandInvoker
		private static BitmapManagedCommandInvoker BitmapManagedCommandInvoker_ = null;
		/// <summary>
		/// Key for this type in clipboard or drag data, taken from the full type name.
		/// </summary>
		public static readonly string DataFormats_TreatmentObject = typeof(TreatmentObject).FullName;
		protected static IconSize ToolStripMenuItemIconSize => FormFromControl.ToolStripMenuItemIconSize;
		/// <summary>
		/// Strip that currently hosts the shared task item; it changes only through the
		/// BitmapManagedCommandInvoker_StatusStrip property.
		/// </summary>
		private static StatusStrip BitmapManagedCommandInvoker_StatusStrip_ = null;
		static ToolStripMenuItem BitmapManagedCommandInvoker_ToolStripItem = BaseControl.ToolStripMenuItemNew(BitmapManagedCommandInvoker_ToolStripItem_Image(0), " ");
		const string BitmapManagedCommandInvoker_ToolStripItem_ToolTipText = "Number of background tasks";
		/// <summary>
		/// Runs once per process, so the mouse handler is attached exactly once to the shared item.
		/// </summary>
		static TreatmentObject()
		{
			BitmapManagedCommandInvoker_ToolStripItem.TextImageRelation = TextImageRelation.TextBeforeImage;
			BitmapManagedCommandInvoker_ToolStripItem.ToolTipText = BitmapManagedCommandInvoker_ToolStripItem_ToolTipText;
			BitmapManagedCommandInvoker_ToolStripItem.MouseDown += BitmapManagedCommandInvoker_ToolStripItem_MouseDown;
		}
		/// <summary>
		/// Picks the icon for a task count: 0 gives the blue icon shifted to green and darkened by
		/// 0.2, 1 gives the plain blue icon, and any other count (for example 3) gives the green
		/// icon without darkening.
		/// </summary>
		private static Image BitmapManagedCommandInvoker_ToolStripItem_Image(int NumOfTasks) => NumOfTasks switch
		{
			0 => Resources.Icons.PreDef.New1Blue.ToBitmap(IconSize.x16).TransformHue(Color.Blue, Color.Green).TransformBrightness(-0.2f),
			1 => Resources.Icons.PreDef.New1Blue.ToBitmap(IconSize.x16),
			_ => Resources.Icons.PreDef.New1Blue.ToBitmap(IconSize.x16).TransformHue(Color.Blue, Color.Green),
		};
		/// <summary>
		/// Handler for the invoker's assigned, started and completed events. It recomputes the task
		/// count and refreshes the shared item.
		/// </summary>
		private static void BitmapManagedCommandInvoker_TaskChanged(object sender, TaskEventArgs e)
		{
			try
			{
				// Does nothing until a status strip with a parent control is set, because the
				// Invoke call below needs that control.
				if ((BitmapManagedCommandInvoker_ != null) && (BitmapManagedCommandInvoker_StatusStrip_ != null) && (BitmapManagedCommandInvoker_StatusStrip_.Parent != null))
				{
					int NumOfTasks = BitmapManagedCommandInvoker_.StackLength;
					// The count is the queued tasks plus one for the running task. For example, 2
					// queued plus one current gives 3.
					if (BitmapManagedCommandInvoker_.Current() != Guid.Empty) NumOfTasks++;
					// Control.Invoke runs the update on the thread that owns the parent's handle
					// and waits for it, so the item is changed on the UI thread.
					BitmapManagedCommandInvoker_StatusStrip_.Parent.Invoke(new EventHandler((object ss, EventArgs ee) =>
						{
							BitmapManagedCommandInvoker_ToolStripItem.Image = BitmapManagedCommandInvoker_ToolStripItem_Image(NumOfTasks);
                            // Zero tasks switches the global indicator to finished and restores
                            // the blank text; any other count marks a calculation in progress and
                            // shows the number.
                            if (NumOfTasks == 0)
                            {
                                EmptyWinCtrl.CalculationFinished();
                                BitmapManagedCommandInvoker_ToolStripItem.Text = " ";
                            }
                            else
                            {
                                EmptyWinCtrl.CalculationInProgress();
                                BitmapManagedCommandInvoker_ToolStripItem.Text = NumOfTasks.ToString();
                            }
                            // The tooltip keeps the fixed title and appends either the task count
                            // or "None".
                            BitmapManagedCommandInvoker_ToolStripItem.ToolTipText = BitmapManagedCommandInvoker_ToolStripItem_ToolTipText + "\n\nIn progress: " + (NumOfTasks > 0 ? NumOfTasks.ToString() + " task" + NumOfTasks.IsPlural("s") : "None");
						}
					));
				}
			}
			catch (Exception ex)
			{
				BitmapManagedCommandInvoker_.ExceptionRequester.ExceptionRequest("TreatmentObject.BitmapManagedCommandInvoker_TaskChanged: Exception monitoring task change.", ex);
			}
		}
		/// <summary>
		/// Creates the invoker on first access and subscribes the count handler to its three task
		/// events at that moment only.
		/// </summary>
		protected static BitmapManagedCommandInvoker BitmapManagedCommandInvoker
		{
			get
			{
				if (BitmapManagedCommandInvoker_ == null)
				{
					BitmapManagedCommandInvoker_ = new BitmapManagedCommandInvoker();
					BitmapManagedCommandInvoker_.TaskAssigned += BitmapManagedCommandInvoker_TaskChanged;
					BitmapManagedCommandInvoker_.TaskStarted += BitmapManagedCommandInvoker_TaskChanged;
					BitmapManagedCommandInvoker_.TaskCompleted += BitmapManagedCommandInvoker_TaskChanged;
				}
				return BitmapManagedCommandInvoker_;
			}
		}
        public static StatusStrip BitmapManagedCommandInvoker_StatusStrip
        {
            get
            {
                return BitmapManagedCommandInvoker_StatusStrip_;
            }
            set
            {
                // Moving the shared item: it is first removed from the old strip, then added to
                // the new one. Setting null just takes it off the old strip.
                if (BitmapManagedCommandInvoker_StatusStrip_ != null) BitmapManagedCommandInvoker_StatusStrip_.Items.Remove(BitmapManagedCommandInvoker_ToolStripItem);
                BitmapManagedCommandInvoker_StatusStrip_ = value;
                if (BitmapManagedCommandInvoker_StatusStrip_ != null) BitmapManagedCommandInvoker_StatusStrip_.Items.Add(BitmapManagedCommandInvoker_ToolStripItem);
            }
        }
		/// <summary>
		/// Each mouse-down builds a new context menu. Its opening callback clears and refills the
		/// items, so the counts and the current task match the moment the menu opens.
		/// </summary>
		private static void BitmapManagedCommandInvoker_ToolStripItem_MouseDown(object sender, MouseEventArgs e)
		{
			ContextMenuStrip ContextMenuStrip1 = BaseControl.ContextMenuStripNew((object ss, CancelEventArgs ee) =>
			{
				ToolStripItemCollection toolStripItems = (ss as ContextMenuStrip).Items;
				toolStripItems.Clear();
				Form ActiveForm = Form.ActiveForm;
				// The current task id is captured when the menu opens. "Cancel current task" later
				// cancels that id, even if another task has started by the time it is clicked.
				Guid GuidCurrent = BitmapManagedCommandInvoker_ != null ? BitmapManagedCommandInvoker_.Current() : Guid.Empty;
				int NumOfTasks = BitmapManagedCommandInvoker_ != null ? BitmapManagedCommandInvoker_.StackLength : 0;
				if (GuidCurrent != Guid.Empty) NumOfTasks++;
				toolStripItems.Add(BaseControl.ToolStripMenuItemNew(
						Resources.Icons.PreDef.Stop.ToBitmap(ToolStripMenuItemIconSize),
						"Cancel current task",
						(object sss, EventArgs eee) =>
						{
							BitmapManagedCommandInvoker_.Cancel(GuidCurrent);
							// The status message is shown only when the form that was active at
							// opening is a FormFromControl.
							if (ActiveForm is FormFromControl) (ActiveForm as FormFromControl).StatusLabel_Text = "Cancelling task '" + GuidCurrent.ToString() + "'.";
						},
						isChecked: false,
						enabled: GuidCurrent != Guid.Empty
					));
				// "Cancel all" is offered only when more than one task is counted, running task
				// included.
				if (NumOfTasks > 1)
				{
					toolStripItems.Add(BaseControl.ToolStripMenuItemNew(
						Resources.Icons.PreDef.Stop.ToBitmap(ToolStripMenuItemIconSize).Overlay(Resources.Icons.PreDef.OverlayAll.ToBitmap(ToolStripMenuItemIconSize)),
						"Cancel all tasks" + (" (" + NumOfTasks.ToString() + ")").If(NumOfTasks > 0),
						(object sss, EventArgs eee) =>
						{
							BitmapManagedCommandInvoker_.CancelAll();
							if (ActiveForm is FormFromControl) (ActiveForm as FormFromControl).StatusLabel_Text = "Cancelling " + NumOfTasks.ToLongString() + " tasks.";
						},
						isChecked: false,
						enabled: NumOfTasks > 1
					));
				}
			});
			ContextMenuStrip1.Show(Control.MousePosition);
		}

		/// <summary>
		/// Shared empty arguments, passed when the Dependence setter calls Dependence_ObjChanging
		/// itself rather than through an event.
		/// </summary>
		protected static CancelEventArgs CancelEventArgsEmpty = new CancelEventArgs();

		/// <summary>
		/// Constructor.
		/// </summary>
		public TreatmentObject()
		{
			// The default name comes from the runtime type, so derived classes get their own
			// display name.
			Name = GetType().DisplayName();
		}
		public TreatmentObject(TreatmentObject From) : base(From)
		{
			// The cloned array is assigned through the Dependence setter so that this instance's
			// handlers are attached to the new entries.
			Dependence = new ArrayReadOnlyScalar<TreatmentDependence>((~From.Dependence).CloneArray());
		}
		/// <summary>
		/// Raised after Name was set to another value.
		/// </summary>
		public event EventHandler NameChange;
		/// <summary>
		/// Raises NameChange only when the new value differs from the current one.
		/// </summary>
		public override string Name
		{
			get { return base.Name; }
			set
			{
				if (base.Name == value) return;
				base.Name = value;
				NameChange?.Invoke(this, EventArgs.Empty);
			}
		}
        /// <summary>
        /// Names of the serialized fields, appended to the prefix; renaming a value breaks reading
        /// of data already saved.
        /// </summary>
        protected enum Serialisation { Component, Data, Dependence, DependenceReadOnly }
        /// <summary>
        /// Serializes the content of a ISerializationInfo object by adding values to it.
        /// </summary>
        /// <param name="prefix">The prefix for data in <paramref name="info"/> named 'Name'.</param>
        /// <param name="info">The data.</param>
        /// <param name="context">The context.</param>
        public override void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			// Every key is the prefix, the separator and an enum name. For example, prefix P
			// yields P, the separator, then "Data".
			prefix = prefix + DataField_Separator;
			base.GetObjectData(prefix + Serialisation.Component.ToString(), info, context);
			info.AddValue(prefix + Serialisation.Data.ToString(), 0);
			info.AddValue(prefix + Serialisation.Dependence.ToString(), Dependence_);
			info.AddValue(prefix + Serialisation.DependenceReadOnly.ToString(), DependenceReadOnly_);
		}
		/// <summary>
		/// Deserializes the content of a ISerializationInfo object by setting the content of this object accordingly.
		/// </summary>
		/// <param name="prefix">The prefix for data in <paramref name="info"/> named 'Name'.</param>
		/// <param name="info">The data.</param>
		/// <param name="context">The context.</param>
		public override void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
		{
			prefix = prefix + DataField_Separator;
			base.SetObjectData(prefix + Serialisation.Component.ToString(), info, context);
			// Data is read as a plain object because its stored content decides which branch
			// restores the dependences.
			object x = info.GetValue(prefix + Serialisation.Data.ToString(), typeof(object));
			if (x is TreatmentDependence[])
			{
				// When Data holds a dependence array, the read-only flag keeps whatever value this
				// object already had.
				Dependence = x as TreatmentDependence[];
			}
			else // compatibility mode;
			{
				Dependence = info.GetValue(prefix + Serialisation.Dependence.ToString(), typeof(TreatmentDependence[])) as TreatmentDependence[];
				DependenceReadOnly = info.GetBoolean(prefix + Serialisation.DependenceReadOnly.ToString());
			}
		}

		/// <summary>
		/// Copies base state, then for each own dependence takes the held object of the first
		/// dependence in From that requires the same type.
		/// </summary>
		protected void AssignFrom(TreatmentObject From)
		{
			base.AssignFrom(From);
			(~Dependence).Iterate(tdx =>
			   {
				   Type TypeRequired = tdx.TypeRequired;
				   TreatmentDependence tdd = (~From.Dependence).First(td2x => td2x.TypeRequired == TypeRequired);
				   // The held object is copied only when a matching dependence was found.
				   if (tdd != null) tdx.Obj = tdd.Obj;
			   }
			);
		}

		// Dependence

		TreatmentDependence[] Dependence_ = new TreatmentDependence[] { };
		/// <summary>
		/// Read-only flag for the dependence list, serialized next to it.
		/// </summary>
		bool DependenceReadOnly_ = false;
		/// <summary>
		/// Calls 'Filter' to select the treatment dependences of the given dependences,
		/// </summary>
		/// <param name="ObjectType"></param>
		/// <returns>Returns the found treatment dependences.</returns>
		public static TreatmentDependence[] Dependence_Find(Type ObjectType, bool ObjectValid, ArrayReadOnlyScalar<TreatmentDependence> Dependence) => Dependence.Filter(tdx => ObjectType.IsAssignableFrom(tdx.TypeRequired) && (ObjectValid ? tdx.Obj?.IsValid == true : true));
		/// <summary>
		/// Calls 'Filter' to select the treatment dependences,
		/// </summary>
		/// <param name="ObjectType"></param>
		/// <returns>Returns the found treatment dependences.</returns>
		public TreatmentDependence[] Dependence_Find(Type ObjectType, bool ObjectValid) => Dependence.Filter(tdx => ObjectType.IsAssignableFrom(tdx.TypeRequired) && (ObjectValid ? tdx.Obj?.IsValid == true : true));
		/// <summary>
		/// Builds a longer array and assigns it through the setter. All entries are unhooked and
		/// rehooked, and DependenceChanged is raised once.
		/// </summary>
		public void Dependence_Add(TreatmentDependence DependenceNew)
		{
			ArrayList Dp = new ArrayList(Dependence_);
			Dp.Add(DependenceNew);
			Dependence = Dp.ToArray(typeof(TreatmentDependence)) as TreatmentDependence[];
		}
        /// <summary>
        /// Same as Dependence_Add for several entries at once; an empty call still reassigns the
        /// list and raises DependenceChanged.
        /// </summary>
        public void Dependence_AddRange(params TreatmentDependence[] DependenceNew)
        {
            ArrayList Dp = new ArrayList(Dependence_);
            Dp.AddRange(DependenceNew);
            Dependence = Dp.ToArray(typeof(TreatmentDependence)) as TreatmentDependence[];
        }

        // ParentCase

        private TreatmentCase ParentCase_ = null;
        /// <summary>
        /// One argument object is reused for every change, so a handler that keeps it sees the
        /// values of later changes.
        /// </summary>
        private EventArgsWithObjReplacement<TreatmentCase> ParentCaseChangedArg = new EventArgsWithObjReplacement<TreatmentCase>();
        public event EventHandlerWithObjReplacement<TreatmentCase> ParentCaseChanged;
        public virtual TreatmentCase ParentCase
		{
			get
			{
				return ParentCase_;
			}
			set
			{
				// Assigning the same case again raises nothing.
				if (ParentCase_ == value) return;
                ParentCaseChangedArg.OldData = ParentCase_;
                ParentCaseChangedArg.NewData = value;
                ParentCase_ = value;
				ParentCaseChanged?.Invoke(this, ParentCaseChangedArg);
			}
		}

        // Dependence

        public virtual ArrayReadOnlyScalar<TreatmentDependence> Dependence
		{
			get
			{
				return new ArrayReadOnlyScalar<TreatmentDependence>(Dependence_);
			}
			protected set
			{
				// Detaches every current entry before the list is replaced, so the old entries
				// stop driving this object's events.
				if (Dependence_ != null)
				{
					for (int i = 0; i < Dependence_.Length; i++)
					{
						Dependence_[i].ObjChanging -= Dependence_ObjChanging;
						Dependence_[i].ObjChanged -= Dependence_ObjChanged;
						// Calling the changing handler directly removes this object's
						// ContentChanged subscription from the entry's held object.
						Dependence_ObjChanging(Dependence_[i], CancelEventArgsEmpty);// To Disconnect TObj content changed;
					}
				}
				// Null is stored as an empty array, which keeps the loops and the Dependence_All
				// checks free of null tests.
				if (value == null)
					Dependence_ = new TreatmentDependence[] { };
				else
					Dependence_ = ~value;
				for (int i = 0; i < Dependence_.Length; i++)
				{
					Dependence_[i].ObjChanging += Dependence_ObjChanging;
					Dependence_[i].ObjChanged += Dependence_ObjChanged;
					// Calling the changed handler directly subscribes to the held object's content
					// and raises DependenceObjectChanged for each index.
					Dependence_ObjChanged(Dependence_[i], System.EventArgs.Empty);// To Connect TObj content changed;
				}
				// DependenceChanged is not raised once this object is disposed.
				if (DependenceChanged != null&&!Disposed) DependenceChanged(this, System.EventArgs.Empty);
			}
		}
		public virtual bool DependenceReadOnly
		{
			get
			{
				return DependenceReadOnly_;
			}
			protected set
			{
				// Setting the same value raises no event.
				if (DependenceReadOnly_ == value) return;
				DependenceReadOnly_ = value;
				if (DependenceReadOnlyChanged != null && !Disposed) DependenceReadOnlyChanged(this, EventArgs.Empty);
			}
		}
		public virtual event EventHandler DependenceReadOnlyChanged;
		public virtual event EventHandler DependenceChanged;
		public virtual event EventHandlerWithIndex DependenceObjectChanged;
		public virtual event EventHandlerWithIndex DependenceObjectContentChanged;
		/// <summary>
		/// True when every dependence holds an object; an empty list counts as all assigned.
		/// </summary>
		public bool Dependence_AllAssigned
        {
			get
            {
				for(int i = 0; i < Dependence_.Length; i++)
					if (Dependence_[i].Obj == null) return false;
				return true;
			}
        }
		/// <summary>
		/// Also requires each held object to report IsValid; an empty list yields true.
		/// </summary>
		public virtual bool Dependence_AllValid
		{
			get
			{
				for (int i = 0; i < Dependence_.Length; i++)
				{
					if (Dependence_[i].Obj == null) return false;
					if (!Dependence_[i].Obj.IsValid) return false;
				}
				return true;
			}
		}
		/// <summary>
		/// Returns the tool aprropriate for the given bitmap index.
		/// </summary>
		/// <param name="BitmapManagedSelectedIndex"></param>
		/// <returns>The type of the return tool: <see langword="null"/> if none should be returned.</returns>
		public Type ToolTypeFromBitmapIndex(int BitmapManagedSelectedIndex)
		{
			// The index is ignored: the image editor tool type is returned for every bitmap.
			return typeof(TreatmentToolWinCtrl_ImageEditor);
		}

		// ITreatmentObject

		public virtual bool IsValid
		{
			// The base object is always valid; derived classes may narrow this.
			get
			{
				return true;
			}
		}
		public virtual event EventHandler ContentChanged;

		// Description

		public virtual string Description => BasicsWinCtrl.ClassExtensions.Description(GetType());
        public virtual bool ReadOnly => false;
        public static System.Drawing.Icon Icon => Resources.Icons.PreDef.DocNew;

        /// <summary>
        /// Same icon that the background task item uses.
        /// </summary>
        public static System.Drawing.Icon IconRebuilt => Resources.Icons.PreDef.New1Blue;

		// ContextMenuStrip

		/// <summary>
		/// Triggers when opening the ContextMenuStrip. Should be used by derived classes to set Enable status of the menu.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		public virtual void TreatmentObject_ContextMenuStrip_Opening(object sender, CancelEventArgs args)
		{
		}

		/// <summary>
		/// Empty hook, called as a bitmap's context menu opens, for derived classes to adjust its
		/// items.
		/// </summary>
		public virtual void TreatmentObject_BitmapManaged_ContextMenuStrip_Opening(object sender, CancelEventArgsWithObject<BitmapManaged> args)
		{
		}

		/// <summary>
		/// Empty hook, called as a dependence's context menu opens, for derived classes to adjust
		/// its items.
		/// </summary>
		public virtual void TreatmentObject_Dependence_ContextMenuStrip_Opening(object sender, CancelEventArgsWithObject<TreatmentDependence> args)
		{
		}

		// ICloneable

		/// <summary>
		/// Calls the copy constructor.
		/// </summary>
		/// <returns></returns>
		public virtual object Clone()
		{
			// Returns a plain TreatmentObject unless a derived class overrides Clone.
			return new TreatmentObject(this);
		}

		// IDisposable

		public override void Dispose()
		{
			// The Disposed guard makes repeated calls do nothing.
			if (Disposed) return;
			base.Dispose();
			// Unhooks the changing and changed handlers so the dependence entries no longer call
			// into this object.
			if (Dependence_ != null)
			{
				for (int i = 0; i < Dependence_.Length; i++)
				{
					if (Dependence_[i] != null)
					{
						Dependence_[i].ObjChanging -= Dependence_ObjChanging;
						Dependence_[i].ObjChanged -= Dependence_ObjChanged;
					}
				}
			}
		}

		void DisconnectTObjEvents(ITreatmentObject Obj)
		{
			if (Obj != null) Obj.ContentChanged -= TreatmentObject_Obj_ContentChanged;
		}
		void ConnectTObjEvents(ITreatmentObject Obj)
		{
			if (Obj != null) Obj.ContentChanged += TreatmentObject_Obj_ContentChanged;
		}
		/// <summary>
		/// Runs before a dependence swaps its held object, so the old object's ContentChanged no
		/// longer reaches this instance.
		/// </summary>
		private void Dependence_ObjChanging(object sender, CancelEventArgs e)
		{
			try
			{
				if (sender is TreatmentDependence) DisconnectTObjEvents((sender as TreatmentDependence).Obj);
			}
			catch (Exception ex)
			{
                ExceptionRequest("TreatmentObject.Dependence_ObjChanging: Exception changing dependency object.", ex);
			}
		}
		/// <summary>
		/// Runs after the swap. It subscribes to the new held object and reports the dependence
		/// index, which is -1 when the sender is not in the list.
		/// </summary>
		private void Dependence_ObjChanged(object sender, EventArgs e)
		{
			try
			{
				if (sender is TreatmentDependence) ConnectTObjEvents((sender as TreatmentDependence).Obj);
				DependenceObjectChanged?.Invoke(this, new EventArgsWithIndex(Dependence.IndexOf(sender as TreatmentDependence)));
			}
			catch (Exception ex)
			{
                ExceptionRequest("TreatmentObject.Dependence_ObjChanged: Exception changing dependency object.", ex);
			}
		}
		/// <summary>
		/// Any content change of a held object is reported; the index is -1 when no entry holds the
		/// sender.
		/// </summary>
		private void TreatmentObject_Obj_ContentChanged(object sender, EventArgs e)
		{
			try
			{
				// The sender is the changed treatment object, not a dependence, so the index comes
				// from the first dependence in the list that holds that object.
				DependenceObjectContentChanged?.Invoke(this, new EventArgsWithIndex(Array.FindIndex(Dependence_, tdx => tdx != null && ReferenceEquals(tdx.Obj, sender))));
			}
			catch (Exception ex)
			{
                ExceptionRequest("TreatmentObject.TreatmentObject_Obj_ContentChanged: Exception changing treatment object content.", ex);
			}
		}
    }

	/// <summary>
	/// Put on client control types to list the treatment object types they accept.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class TreatmentObjectAttribute : Attribute
    {
        /// <summary>
        /// The params array is stored as given; with no arguments it is an empty array.
        /// </summary>
        public TreatmentObjectAttribute(params Type[] TreatmentObjectType) { Types = TreatmentObjectType; }

        Type[] Types = new Type[] { };
        public ArrayReadOnlyScalar<Type> TreatmentObjectTypes => new ArrayReadOnlyScalar<Type>(Types);
        /// <summary>
        /// Builds a filter for a client control type. It throws if the type is not a container
        /// client, and accepts everything when the type has no TreatmentObjectAttribute of its own,
        /// since inherited attributes are not searched.
        /// </summary>
        public static Func<Type, bool> GetTypeSelector(Type ClientWinctrlType)
        {
            if (!typeof(ITreatmentObjectContainerClientWinCtrl).IsAssignableFrom(ClientWinctrlType)) throw new Exception("Source type '" + ClientWinctrlType.Name + "' is not assignable to '" + typeof(ITreatmentObjectContainerClientWinCtrl).Name + "'");
            object[] ObjA = ClientWinctrlType.GetCustomAttributes(typeof(TreatmentObjectAttribute), false);
            if (ObjA.Length == 0)
                return TypeSelector_AcceptAll;
            // Only the first attribute found is used.
            ArrayList al_Types = new ArrayList((ObjA[0] as TreatmentObjectAttribute).Types);
            return TreatmentObjectType =>
            {
                // Each call of the filter throws for a type that is not an ITreatmentObject, and
                // otherwise requires an exact type match, so a derived type of a listed type is
                // rejected.
                if (!typeof(ITreatmentObject).IsAssignableFrom(TreatmentObjectType)) throw new Exception("TreatmentObjectAttribute: Source type '" + TreatmentObjectType.Name + "' is not assignable to '" + typeof(ITreatmentObject).Name + "'");
                return al_Types.Contains(TreatmentObjectType);
            };
        }
        /// <summary>
        /// Unlike GetTypeSelector, a missing attribute gives an empty list here, not an accept-all
        /// result.
        /// </summary>
        public static ArrayReadOnlyScalar<Type> GetTreatmentObjectTypes(Type ClientWinctrlType)
        {
            if (!typeof(ITreatmentObjectContainerClientWinCtrl).IsAssignableFrom(ClientWinctrlType)) throw new Exception("Source type '" + ClientWinctrlType.Name + "' is not assignable to '" + typeof(ITreatmentObjectContainerClientWinCtrl).Name + "'");
            object[] ObjA = ClientWinctrlType.GetCustomAttributes(typeof(TreatmentObjectAttribute), false);
            if (ObjA.Length == 0)
                return new ArrayReadOnlyScalar<Type>(new Type[] { });
            else
                return (ObjA[0] as TreatmentObjectAttribute).Types;
        }
        /// <summary>
        /// Fallback filter: it accepts every ITreatmentObject type and throws for any other type.
        /// </summary>
        private static bool TypeSelector_AcceptAll(Type TreatmentObjectType)
        {
            if (!typeof(ITreatmentObject).IsAssignableFrom(TreatmentObjectType)) throw new Exception("TreatmentObjectAttribute.TypeSelector_AcceptAll: Source type '" + TreatmentObjectType.Name + "' is not assignable to '" + typeof(ITreatmentObject).Name + "'");
            return true;
        }
    }
}
