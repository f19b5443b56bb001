namespace Basics {
    using System;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Reads environment variables that hold lists of folders.
    /// </summary>
    public static class EnvironmentVariable {

        /// <summary>
        /// Gets the value of the variable from the process, then the user, then the machine
        /// environment; null if it is set nowhere.
        /// </summary>
        public static string Get(string Name) {
            return Environment.GetEnvironmentVariable(Name)
                ?? Environment.GetEnvironmentVariable(Name, EnvironmentVariableTarget.User)
                ?? Environment.GetEnvironmentVariable(Name, EnvironmentVariableTarget.Machine);
        }

        /// <summary>
        /// Splits a variable's value into folders, at ';' and at the platform's path separator;
        /// blank entries are dropped, so a null or empty value gives no folder.
        /// </summary>
        public static string[] Value2Locations(string Value) {
            if (Value == null)
                return new string[0];
            return Value.Split(new char[] { ';', Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries)
                .Select(sx => sx.Trim())
                .Where(sx => sx.Length > 0)
                .ToArray();
        }
    }
}
