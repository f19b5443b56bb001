using System;
using System.IO;
using System.Reflection;

namespace BasicsWinCtrl
{
    /// <summary>
    /// The DICOM engine the program found beside it: type BasicsWinCtrl.DicomOpenDicom in the module
    /// TorteRenOpenDicom.dll in this assembly's folder.
    /// </summary>
    public static class Dicom
    {
        #region Constants
        public const string ModuleFileName = "TorteRenOpenDicom.dll";
        public const string ModuleTypeName = "BasicsWinCtrl.DicomOpenDicom";
        #endregion Constants

        #region Internal vars
        private static IDicom Accessor_;
        #endregion Internal vars

        #region Properties
        /// <summary>The engine type, or null when the module is not there.</summary>
        public static Type ModuleType { get; private set; }

        /// <summary>The engine, created once; null when the module is not there.</summary>
        public static IDicom Accessor
        {
            get
            {
                if (Accessor_ == null && ModuleType != null)
                    Accessor_ = (IDicom)Activator.CreateInstance(ModuleType);
                return Accessor_;
            }
        }
        #endregion Properties

        #region Constructors
        static Dicom()
        {
            // A missing module, or one without the engine type, leaves DICOM reading unavailable.
            try
            {
                string FileName = Path.Combine(Path.GetDirectoryName(typeof(Dicom).Assembly.Location), ModuleFileName);
                if (File.Exists(FileName))
                {
                    Type tx = Assembly.LoadFile(FileName).GetType(ModuleTypeName);
                    if (tx != null && typeof(IDicom).IsAssignableFrom(tx))
                        ModuleType = tx;
                }
            }
            catch (Exception) { ModuleType = null; }
        }
        #endregion Constructors
    }
}
