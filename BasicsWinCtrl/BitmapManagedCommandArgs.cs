using System;

namespace BasicsWinCtrl
{
  /// <summary>What a background task is handed: its id and the invoker that runs it.</summary>
  public class BitmapManagedCommandArgs : EventArgs
  {
    public BitmapManagedCommandArgs(Guid TaskGuid, BitmapManagedCommandInvoker Invoker)
    {
      this.TaskGuid = TaskGuid;
      this.Invoker = Invoker;
    }

    public Guid TaskGuid { get; private set; }
    public BitmapManagedCommandInvoker Invoker { get; private set; }
  }
}
