using System;
using System.Data;

using Basics;

namespace BasicsWinCtrl
{
  /// <summary>Holder of a set of data tables, one of them selected.</summary>
  public interface IDataTableArrayRef
  {
    ArrayReadOnlyScalar<DataTable> DataTableArray { get; set; }
    event EventHandler DataTableArrayChange;
    int DataTableSelectedIndex { get; set; }
    event EventHandler DataTableSelectedIndexChanged;
  }
}
