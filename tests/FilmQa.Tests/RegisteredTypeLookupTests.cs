using System;
using System.Drawing;
using System.IO;
using BasicsWinCtrl;
using FilmQaWinCtrl;
using Xunit;

namespace FilmQa.Tests
{
    /// <summary>
    /// Registered types are told apart by full name: Mono gives every class without [Guid] the
    /// same, empty Type.GUID.
    /// </summary>
    public class RegisteredTypeLookupTests
    {
        // An RT dose file opened with the DICOM reader is read by that reader, not by the first
        // registered one (BrainLab, which refuses '.dcm').
        [Fact]
        public void DosePlanIsReadWithTheChosenReaderType()
        {
            string FileName = Path.Combine(Path.GetTempPath(), "rtdose-" + Guid.NewGuid().ToString("N") + ".dcm");
            File.WriteAllBytes(FileName, ResourcesTests.RtDose(true, 16, false, 1));
            try
            {
                BitmapManaged Plan = DosePlanReaderTypes.ReadFromFile(typeof(DosePlanReaderDicom), FileName, null);
                Assert.NotNull(Plan);
                Assert.Equal(new Size(3, 2), Plan.Size);
                Assert.Equal(1.12, Plan.BitmapFScaledToSI()[2, 1].R, 3);
                Assert.Equal(FileName, Plan.Uri.LocalPath);
                Assert.Contains(DosePlanReaderTypes.Types, ntx => ntx.Type == typeof(DosePlanReaderDicom));
            }
            finally { File.Delete(FileName); }
        }

        // The tool lookup finds the entry of the given tool type, not the first registered tool.
        [Fact]
        public void ToolTypeLookupFindsTheGivenTool()
        {
            TreatmentObjectToolTypes.NamedTypeWithControlObj[] Tools = TreatmentObjectToolTypes.Types;
            int Index = Array.FindIndex(Tools, ntx => ntx.Type == typeof(TreatmentToolWinCtrl_StarShot));
            Assert.True(Index > 0);
            Assert.Equal(Index, TreatmentObjectToolTypes.NamedTypeWithControlObj.IndexOf(typeof(TreatmentToolWinCtrl_StarShot), Tools));
            Assert.Same(Tools[Index], TreatmentObjectToolTypes.NamedTypeWithControlObj.FromType(typeof(TreatmentToolWinCtrl_StarShot), Tools));
        }
    }
}
