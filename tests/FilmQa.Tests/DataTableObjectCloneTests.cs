using System.Data;
using Basics;
using FilmQaWinCtrl;
using Xunit;

namespace FilmQa.Tests
{
    // Cloning of the data table object of the case tree. The tree control and the retired
    // dose-from-film objects validate the licence in their constructors, so only the data table
    // object, which has no check of its own, is reached here.
    public class DataTableObjectCloneTests
    {
        [Fact]
        public void CloneOfADataTableObjectKeepsItsTablesAndSelection()
        {
            var Tables = new[] { new DataTable("Profile"), new DataTable("Statistics") };
            Tables[1].Columns.Add("Dose", typeof(double));
            Tables[1].Rows.Add(2.5);
            var Original = new TreatmentObjectDataTableArrayRef();
            Original.DataTableArray = new ArrayReadOnlyScalar<DataTable>(Tables);
            Original.DataTableSelectedIndex = 1;

            var Copy = Assert.IsType<TreatmentObjectDataTableArrayRef>(Original.Clone());

            Assert.True(Copy.DataTableArray.Length == 2, "the clone holds " + Copy.DataTableArray.Length + " data tables instead of 2");
            Assert.Equal(new[] { "Profile", "Statistics" }, new[] { Copy.DataTableArray[0].TableName, Copy.DataTableArray[1].TableName });
            Assert.Equal(2.5, (double)Copy.DataTableArray[1].Rows[0]["Dose"]);
            Assert.Equal(1, Copy.DataTableSelectedIndex);
        }
    }
}
