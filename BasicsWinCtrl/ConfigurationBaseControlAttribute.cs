using System;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Marks a control whose state (IRecurSerializable) is kept as a configuration of its own:
    /// Title names it in menus, KeyName is the file extension and the stem of the default
    /// configuration file, TabIndex is the length of the configuration history.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class ConfigurationBaseControlAttribute : Attribute
    {
        public ConfigurationBaseControlAttribute(string title, string keyName, int tabIndex)
        {
            Title = title;
            KeyName = keyName;
            TabIndex = tabIndex;
        }

        public string Title { get; }
        public string KeyName { get; }
        public int TabIndex { get; }
    }
}
