namespace Basics {
    using System;
    using System.Globalization;

    /// <summary>
    /// Settings for data written to and read from files.
    /// </summary>
    public static class DataIO {

        /// <summary>
        /// The format of numbers in serialization keys and values.
        /// </summary>
        public static class SerializationFormat {

            /// <summary>
            /// The format in use: culture invariant, so a file written under one culture reads
            /// back under any other.
            /// </summary>
            public static IFormatProvider Actual {
                get { return CultureInfo.InvariantCulture; }
            }
        }
    }
}
