using System;
using System.Collections.Generic;
using System.Threading;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>
  /// Runs image tasks one after the other on a background thread. Assign queues a task and gives
  /// its id; Cancel removes a queued task or asks the running one to stop (it polls IsCancelling).
  /// Exceptions of a task go to ExceptionRequester.
  /// </summary>
  public class BitmapManagedCommandInvoker
  {
    private readonly LinkedList<KeyValuePair<Guid, Action<BitmapManagedCommandArgs>>> Queue = new LinkedList<KeyValuePair<Guid, Action<BitmapManagedCommandArgs>>>();
    private readonly object Lock = new object();
    private Guid Current_ = Guid.Empty;
    private bool Cancelling;
    private Thread Worker;

    public IExceptionRequester ExceptionRequester { get; set; } = new ObjectBaseExceptionRequester();

    public event EventHandler<TaskEventArgs> TaskAssigned;
    public event EventHandler<TaskEventArgs> TaskStarted;
    public event EventHandler<TaskEventArgs> TaskCompleted;

    /// <summary>Number of tasks waiting.</summary>
    public int StackLength { get { lock (Lock) return Queue.Count; } }

    /// <summary>Id of the running task, Guid.Empty if none runs.</summary>
    public Guid Current() { lock (Lock) return Current_; }

    /// <summary>True while the running task is asked to stop.</summary>
    public bool IsCancelling() { lock (Lock) return Cancelling; }

    public Guid Assign(Action<BitmapManagedCommandArgs> Task)
    {
      Guid Id = Guid.NewGuid();
      lock (Lock)
      {
        Queue.AddLast(new KeyValuePair<Guid, Action<BitmapManagedCommandArgs>>(Id, Task));
        if (Worker == null)
        {
          Worker = new Thread(Run) { IsBackground = true, Name = nameof(BitmapManagedCommandInvoker) };
          Worker.Start();
        }
        Monitor.PulseAll(Lock);
      }
      TaskAssigned?.Invoke(this, new TaskEventArgs(Id));
      return Id;
    }

    public void Cancel(Guid Id)
    {
      bool removed = false;
      lock (Lock)
      {
        if (Id == Current_ && Id != Guid.Empty) Cancelling = true;
        for (var n = Queue.First; n != null; n = n.Next)
          if (n.Value.Key == Id) { Queue.Remove(n); removed = true; break; }
      }
      if (removed) TaskCompleted?.Invoke(this, new TaskEventArgs(Id));
    }

    public void CancelAll()
    {
      List<Guid> Removed = new List<Guid>();
      lock (Lock)
      {
        foreach (var t in Queue) Removed.Add(t.Key);
        Queue.Clear();
        if (Current_ != Guid.Empty) Cancelling = true;
      }
      foreach (Guid g in Removed) TaskCompleted?.Invoke(this, new TaskEventArgs(g));
    }

    private void Run()
    {
      while (true)
      {
        KeyValuePair<Guid, Action<BitmapManagedCommandArgs>> T;
        lock (Lock)
        {
          while (Queue.Count == 0) Monitor.Wait(Lock);
          T = Queue.First.Value;
          Queue.RemoveFirst();
          Current_ = T.Key;
          Cancelling = false;
        }
        TaskStarted?.Invoke(this, new TaskEventArgs(T.Key));
        try { T.Value(new BitmapManagedCommandArgs(T.Key, this)); }
        catch (Exception e)
        {
          try { ExceptionRequester?.ExceptionRequest(new Exception("Background task '" + T.Key + "' failed.", e)); }
          catch { /* no requester listens: the task's failure ends with the task */ }
        }
        lock (Lock) { Current_ = Guid.Empty; Cancelling = false; }
        TaskCompleted?.Invoke(this, new TaskEventArgs(T.Key));
      }
    }
  }
}
