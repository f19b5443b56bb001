using System.Data;
using System.Linq;
using System.Text;

namespace BasicsWinCtrl
{
    /// <summary>
    /// Table helpers of the grid controls.
    /// </summary>
    public static class DataGridWinCtrl
    {
        /// <summary>
        /// The table as tab separated text: a header line of the column names, then one line per
        /// row, as spreadsheets paste it.
        /// </summary>
        public static string CsvFromDataTable(DataTable Table)
        {
            if (Table == null) return string.Empty;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Join("\t", Table.Columns.Cast<DataColumn>().Select(cx => cx.Caption)));
            foreach (DataRow rx in Table.Rows)
                sb.AppendLine(string.Join("\t", rx.ItemArray.Select(ox => ox?.ToString() ?? string.Empty)));
            return sb.ToString();
        }
    }
}
