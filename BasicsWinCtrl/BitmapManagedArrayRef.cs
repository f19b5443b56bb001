using System;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Base of the objects that hold a set of images (e.g. the treatment objects): the named set,
  /// its selection, relayed image change events, serialization, and exception and progress
  /// reporting.
  /// </summary>
  public class BitmapManagedArrayRef : ObjectBaseChangeableModifiableExceptionRequester, IBitmapManagedArrayRef, IProgressReporter, IRecurSerializable, IDisposable
  {
    /// <summary>Separates a serialized field's key from its prefix.</summary>
    protected const string DataField_Separator = "_";

    public BitmapManagedArrayRef() { }

    public BitmapManagedArrayRef(BitmapManagedArrayRef From) : base(From)
    {
      if (From == null) return;
      Name_ = From.Name_;
      BitmapManagedSelectedIndex_ = From.BitmapManagedSelectedIndex_;
    }

    #region Name

    private string Name_ = string.Empty;
    public virtual string Name
    {
      get { return Name_; }
      set { Name_ = value; }
    }

    public override string ToString()
    { return Name; }

    #endregion

    #region Images

    private ArrayReadOnlyScalar<BitmapManaged> BitmapManagedArray_ = new ArrayReadOnlyScalar<BitmapManaged>(new BitmapManaged[0]);

    /// <summary>The images; setting it relays the BitmapChanged events of the new images.</summary>
    public virtual ArrayReadOnlyScalar<BitmapManaged> BitmapManagedArray
    {
      get { return BitmapManagedArray_; }
      set
      {
        foreach (BitmapManaged bmx in ~BitmapManagedArray_)
          if (bmx != null) bmx.BitmapChanged -= BitmapManaged_BitmapChanged;
        BitmapManagedArray_ = value ?? new ArrayReadOnlyScalar<BitmapManaged>(new BitmapManaged[0]);
        foreach (BitmapManaged bmx in ~BitmapManagedArray_)
          if (bmx != null) bmx.BitmapChanged += BitmapManaged_BitmapChanged;
        if (BitmapManagedSelectedIndex_ >= BitmapManagedArray_.Length)
          BitmapManagedSelectedIndex = BitmapManagedArray_.Length - 1;
        BitmapManagedArrayChange?.Invoke(this, EventArgs.Empty);
      }
    }

    /// <summary>The images' default names; none by default.</summary>
    public virtual string[] BitmapManagedArrayNameDefault => new string[0];

    private void BitmapManaged_BitmapChanged(object sender, EventArgs e)
    {
      int ix = Array.IndexOf(~BitmapManagedArray_, sender as BitmapManaged);
      DataChanged = true;
      BitmapChanged?.Invoke(this, new EventArgsWithIndex(ix));
    }

    private int BitmapManagedSelectedIndex_ = 0;
    public int BitmapManagedSelectedIndex
    {
      get { return BitmapManagedSelectedIndex_; }
      set
      {
        if (BitmapManagedSelectedIndex_ == value) return;
        BitmapManagedSelectedIndex_ = value;
        BitmapManagedSelectedIndexChanged?.Invoke(this, EventArgs.Empty);
      }
    }

    public event EventHandlerWithIndex BitmapChanged;
    public event EventHandler BitmapManagedArrayChange;
    public event EventHandler BitmapManagedSelectedIndexChanged;

    /// <summary>Takes over name and selection of the other holder.</summary>
    public void AssignFrom(BitmapManagedArrayRef From)
    {
      if (From == null) return;
      Name = From.Name;
      BitmapManagedSelectedIndex = From.BitmapManagedSelectedIndex;
    }

    #endregion

    #region Progress

    public event ProgressEventHandler ProgressStatusRequested;

    public void ProgressStatusRequest(string Message)
    { ProgressStatusRequest(new ProgressEventArgs(Message)); }

    /// <summary>Passes the message to the listeners; a message nobody listens to is only informational.</summary>
    public void ProgressStatusRequest(ProgressEventArgs e)
    { ProgressStatusRequested?.Invoke(this, e); }

    #endregion

    #region Serialization

    public virtual void GetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += DataField_Separator;
      info.AddValue(prefix + "0", 0);
      info.AddValue(prefix + "1", Name_);
      info.AddValue(prefix + "2", BitmapManagedSelectedIndex_);
      info.AddValue(prefix + "3", Origin);
    }

    public virtual void SetObjectData(string prefix, ISerializationInfo info, IStreamingContext context)
    {
      prefix += DataField_Separator;
      Name_ = info.GetString(prefix + "1");
      BitmapManagedSelectedIndex_ = info.GetInt32(prefix + "2");
      Origin = info.GetString(prefix + "3");
    }

    #endregion

    #region IDisposable

    public bool Disposed { get; private set; }

    /// <summary>Releases the images' event relays and disposes the images.</summary>
    public virtual void Dispose()
    {
      if (Disposed) return;
      Disposed = true;
      foreach (BitmapManaged bmx in ~BitmapManagedArray_)
        if (bmx != null)
        {
          bmx.BitmapChanged -= BitmapManaged_BitmapChanged;
          bmx.Dispose();
        }
    }

    #endregion
  }
}
