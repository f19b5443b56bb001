namespace Numerics
{
    /// <summary>Helpers for <see cref="ExtremaDetectionModes"/>.</summary>
    public static class ExtremaDetectionModesExtensions
    {
        /// <summary>True if the mode takes local minima.</summary>
        public static bool IncludesMin(this ExtremaDetectionModes Mode)
        {
            return Mode == ExtremaDetectionModes.Min || Mode == ExtremaDetectionModes.Both || Mode == ExtremaDetectionModes.Dynamic;
        }

        /// <summary>True if the mode takes local maxima.</summary>
        public static bool IncludesMax(this ExtremaDetectionModes Mode)
        {
            return Mode == ExtremaDetectionModes.Max || Mode == ExtremaDetectionModes.Both || Mode == ExtremaDetectionModes.Dynamic;
        }

        /// <summary>Short lower case name for menus, for example "min + max".</summary>
        public static string DisplayShortName(this ExtremaDetectionModes Mode)
        {
            switch (Mode)
            {
                case ExtremaDetectionModes.None: return "none";
                case ExtremaDetectionModes.Min: return "min";
                case ExtremaDetectionModes.Max: return "max";
                case ExtremaDetectionModes.Both: return "min + max";
                case ExtremaDetectionModes.Dynamic: return "dynamic";
                default: return Mode.ToString();
            }
        }
    }
}
