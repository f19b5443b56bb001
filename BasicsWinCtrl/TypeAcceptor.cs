using System;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Decides whether a type may join a TypeLoaderWinCtrl's list.
    /// </summary>
    public delegate bool TypeAcceptor(Type Type);
}
