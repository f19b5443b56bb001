namespace Basics {
    using System;
    using System.Reflection;

    /// <summary>
    /// A <see cref="Type"/> as it is stored by the serialization: its assembly-qualified name, which
    /// is resolved again on reading, through the type conversion table of
    /// <see cref="RecurSerializable_BinaryFormatter"/>, and without regard to assembly versions.
    /// Also makes instances of types for the serialization and its callers.
    /// </summary>
    [Serializable]
    public sealed class RecurType {

        private readonly string TypeName_;

        public RecurType(Type Type) {
            TypeName_ = Type.AssemblyQualifiedName;
        }

        /// <summary>
        /// Gets the stored type, or its successor where the name is retired; null if it is unknown.
        /// </summary>
        public Type Type {
            get { return RecurSerializable_BinaryFormatter.ResolveType(TypeName_); }
        }

        public override string ToString() {
            return TypeName_;
        }

        /// <summary>
        /// Makes an instance through the type's parameterless constructor, public or not. An
        /// exception of the constructor (such as a licence refusal) is thrown as it is.
        /// </summary>
        public static object Instantiate(Type Type) {
            try {
                return Activator.CreateInstance(Type, true);
            } catch (TargetInvocationException ex) {
                if (ex.InnerException != null)
                    throw ex.InnerException;
                throw;
            }
        }

        /// <summary>
        /// As <see cref="Instantiate(Type)"/>, but a failure goes to <paramref name="ExceptionRequester"/>
        /// and gives null; without a requester it is thrown.
        /// </summary>
        public static object Instantiate(Type Type, IExceptionRequester ExceptionRequester) {
            try {
                return Instantiate(Type);
            } catch (Exception ex) {
                if (ExceptionRequester == null)
                    throw;
                ExceptionRequester.ExceptionRequest("RecurType.Instantiate: Unable to instantiate type '" + (Type == null ? "null" : Type.FullName) + "'.", ex);
                return null;
            }
        }
    }
}
