/*
 * Holds a reference to an ITreatmentObject that must match a type fixed when the holder is
 * constructed, plus small event argument classes that carry a treatment object index and a bitmap
 * or dependence index. The Obj and TypeDefault setters check new values against the required type.
 * Obj raises a cancelable ObjChanging before each change and ObjChanged after it. A ReadOnly flag
 * with its own change event, prefix-keyed serialization and cloning complete TreatmentDependence.
 * CancelEventArgsWithObject attaches any payload to a cancelable event.
 */
using System.Windows.Forms;
using System;
using System.ComponentModel;
using Basics;
using BasicsWinCtrl;

namespace FilmQaWinCtrl
{
	#region TreatmentCaseTreatmentObjectEventArgs
  public class TreatmentCaseTreatmentObjectEventArgs : System.EventArgs
  {
    public int IndexTobj;
	}
	#endregion

	#region TreatmentCaseBitmapEventArgs
  public class TreatmentCaseBitmapEventArgs : TreatmentCaseTreatmentObjectEventArgs
  {
    public int IndexTObjBitmap;
	}
	#endregion TreatmentCaseBitmapEventArgs
  
	#region TreatmentCaseDependenceEventArgs
  public class TreatmentCaseDependenceEventArgs : TreatmentCaseTreatmentObjectEventArgs
  {
    public int IndexTObjDependence;
	}
	#endregion

	#region TreatmentDependence
  public class TreatmentDependence : IRecurSerializable, ICloneable
  {
    protected TreatmentDependence() { }

    /// <summary>
    /// Rejects null, the ITreatmentObject interface itself, object, and any type that does not
    /// implement ITreatmentObject. For example, typeof(string) fails the last check.
    /// </summary>
    public TreatmentDependence(Type TypeRequired)
    {
      if (TypeRequired == null)
        throw new Exception("TreatmentDependence.ctor: Required object type cannot be null.");
      if (TypeRequired == typeof(ITreatmentObject))
        throw new Exception("TreatmentDependence.ctor: Required object type cannot be '" + typeof(ITreatmentObject).Name + "'.");
      if (TypeRequired == typeof(object))
        throw new Exception("TreatmentDependence.ctor: Required object type cannot be '" + typeof(object).Name + "'.");
      if (!typeof(ITreatmentObject).IsAssignableFrom(TypeRequired))
        throw new Exception
          ("TreatmentDependence.ctor: Required object type = '" + TypeRequired.Name + "' is not assignable to '"
          + typeof(ITreatmentObject).Name + "'.");

      TypeRequired_ = TypeRequired;
    }

    /// <summary>
    /// Assigns the field directly rather than through Obj, so neither ObjChanging nor ObjChanged is
    /// raised during construction.
    /// </summary>
    public TreatmentDependence(Type TypeRequired, ITreatmentObject Obj) : this(TypeRequired)
    {
      Obj_ = Obj;
    }
    public TreatmentDependence(Type TypeRequired, ITreatmentObject Obj, bool ReadOnly) : this(TypeRequired, Obj)
    {
      ReadOnly_ = ReadOnly;
    }
    /// <summary>
    /// Copies the flag, the required type and the object reference, so the copy points at the same
    /// treatment object. TypeDefault and event subscribers are not carried over.
    /// </summary>
    public TreatmentDependence(TreatmentDependence From)
    {
      ReadOnly_ = From.ReadOnly_;
      Obj_ = From.Obj_;
      TypeRequired_ = From.TypeRequired_;
    }

    #region IRecurSerialize Members

    /// <summary>
    /// Writes under the keys prefix_1 to prefix_3. For example, prefix "Dep" gives "Dep_1" for
    /// ReadOnly, "Dep_2" for the type and "Dep_3" for the object. TypeDefault is not stored.
    /// </summary>
    public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      info.AddValue(prefix + 1.ToString(), ReadOnly_);
      info.AddValue(prefix + 2.ToString(), TypeRequired_);
      info.AddValue(prefix + 3.ToString(), Obj_);
    }
    public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += "_";
      ReadOnly_ = info.GetBoolean(prefix + 1.ToString());
      TypeRequired_ = info.GetValue(prefix + 2.ToString(), typeof(Type)) as Type;
      // TypeRequired_ must be restored first, because it is passed as the expected type when
      // reading the object.
      Obj_ = info.GetValue(prefix + 3.ToString(), TypeRequired_) as ITreatmentObject;
    }
    #endregion

    ITreatmentObject Obj_;

    #region TypeRequired
    public Type TypeRequired
    {
      get
      {
        return TypeRequired_;
      }
    }	//	public Type TypeRequired
    Type TypeRequired_;
    #endregion

    #region TypeDefault
    public Type TypeDefault
    {
      get
      {
        return TypeDefault_;
      }
      set
      {
        // Null clears the default; any other type must be assignable to TypeRequired, such as a
        // subclass of it.
        if (value != null) {
          if (!TypeRequired_.IsAssignableFrom(value))
            throw new Exception
              ("TreatmentDependence.TypeDefault.set: Default object type '" + value.Name + "' is not assignable to the required object type = '"
              + TypeRequired_.Name + "'.");
        }
        TypeDefault_ = value;
      }
    }	//	public Type TypeDefault
    Type TypeDefault_;
    #endregion

    #region ReadOnly
    public bool ReadOnly
    {
      get
      {
        return ReadOnly_;
      }
      set
      {
        // Returns early on an unchanged value, so ReadOnlyChanged fires only on a real change.
        if (ReadOnly_ == value)
          return;

        ReadOnly_ = value;
        if (ReadOnlyChanged != null) ReadOnlyChanged(this, EventArgs.Empty);
      }
    }	//	public bool ReadOnly
    bool ReadOnly_ = false;
    public event EventHandler ReadOnlyChanged;
    #endregion

    #region Obj
    public ITreatmentObject Obj
    {
      get
      {
        return Obj_;
      }	//	get
      set
      {
        if (value != null) {
          if (!TypeRequired_.IsAssignableFrom(value.GetType()))
            throw new Exception
              ("TreatmentDependence.Obj.set: Object type '" + value.GetType().Name + "' is not assignable to the required object type = '"
              + TypeRequired_.Name + "'.");
        }
        // The single ObjChangingArgs instance is reused, so Cancel is reset before each raise. Any
        // handler that sets Cancel aborts the assignment silently, and ObjChanged is then not
        // raised.
        if (ObjChanging != null) {
          ObjChangingArgs.Cancel = false;
          ObjChanging(this, ObjChangingArgs);
          if (ObjChangingArgs.Cancel)
            return;
        }
        // There is no equality check, so assigning the current object again still raises both
        // events.
        Obj_ = value;
        if (ObjChanged != null) ObjChanged(this, EventArgs.Empty);
      }
    }	//	public ITreatmentObject Obj
    public event EventHandler ObjChanged;
    public event CancelEventHandler ObjChanging;
    CancelEventArgs ObjChangingArgs = new CancelEventArgs();
    #endregion

    #region ICloneable Members
    public object Clone()
    {
      return new TreatmentDependence(this);
    }
    #endregion
  }
  #endregion

  public class CancelEventArgsWithObject<T> : CancelEventArgs
  {
    public T Object;
  }
}
