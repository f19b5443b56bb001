namespace Basics {

    /// <summary>
    /// Names of serialization keys that several classes share; written as their numbers (see
    /// ClassExtensions.ToInvString).
    /// </summary>
    public enum SerializationInfoNames {
        baseclass = 0,
        ClassVersion = 1,
    }
}
