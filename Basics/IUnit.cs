namespace Basics {
    using System;

    /// <summary>
    /// A quantity with all its casts, one of which is the standard used for display.
    /// </summary>
    public interface IUnit {

        IUnitId Id { get; }

        string DedicatedQuantity { get; set; }

        string Format { get; set; }

        event EventHandler FormatChange;

        IUnitCast Standard { get; set; }

        int StandardIndex { get; set; }

        event EventHandler StandardChange;

        IUnitCast[] Casts { get; }

        int CastsLength { get; }

        int IndexOf(string AnyName);

        int IndexOf(string AnyName, bool IgnoreCase);

        int IndexOf(IUnitCast uc);

        IUnitCast this[int idx] { get; }

        IUnitCast this[string AnyName] { get; }

        IUnitCast this[string AnyName, bool IgnoreCase] { get; }
    }
}
