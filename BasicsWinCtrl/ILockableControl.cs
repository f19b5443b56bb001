using System;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A panel that can lock its surroundings while it runs a modal task; BaseControl.LockWatch_Add
    /// disables the host's main menu and the sibling controls while Locked is set.
    /// </summary>
    public interface ILockableControl
    {
        bool Locked { get; }
        event EventHandler LockedChanged;
    }
}
