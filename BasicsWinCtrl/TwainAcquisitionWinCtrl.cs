using System;

namespace BasicsWinCtrl
{
    /// <summary>
    /// TWAIN acquisition: the device type the host registers. Controls that scan create their
    /// <see cref="ITwain"/> device from it.
    /// </summary>
    public static class TwainAcquisitionWinCtrl
    {
        private static Type TwainType_;

        /// <summary>Type of the TWAIN device; it must implement <see cref="ITwain"/>. Null: no device.</summary>
        public static Type TwainType
        {
            get { return TwainType_; }
            set
            {
                if (value != null && !typeof(ITwain).IsAssignableFrom(value))
                    throw new ArgumentException("TwainAcquisitionWinCtrl.TwainType: Type '" + value.Name + "' is not assignable to ITwain.");
                TwainType_ = value;
            }
        }
    }
}
