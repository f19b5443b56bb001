namespace Basics {
    using System;

    /// <summary>
    /// An object that carries what is needed to make another instance like it: the argument, the
    /// type to make, and a Guid that identifies this particular variant.
    /// </summary>
    public interface IInstantiationArgument {

        object InstantiationArgument { get; }

        Type InstantiationArgumentType { get; }

        Guid InstantiationArgumentGuid { get; }
    }
}
