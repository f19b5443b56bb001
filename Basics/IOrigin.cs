namespace Basics {

    /// <summary>
    /// An object that records who made its data and when (see <see cref="ObjectBase.Origin_User"/>
    /// and <see cref="ObjectBase.Origin_DateTime"/>).
    /// </summary>
    public interface IOrigin {

        string Origin { get; }
    }
}
