// Stand-in for Syncfusion.SfDataGrid.XForms.Exporting: the grid's columns, hidden ones too (less the excluded ones), and rows
// written to a workbook of the Syncfusion.XlsIO stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using Syncfusion.XlsIO;

namespace Syncfusion.SfDataGrid.XForms.Exporting
{
    public class DataGridExcelExportingOption
    {
        public List<string> ExcludedColumns { get; set; } = new List<string>();
    }

    public class DataGridExcelExportingController
    {
        public ExcelEngine ExportToExcel(SfDataGrid dataGrid, DataGridExcelExportingOption excelExportingOption)
        {
            var excluded = excelExportingOption?.ExcludedColumns ?? new List<string>();
            var columns = dataGrid.Columns.Where(c => !excluded.Contains(c.MappingName)).ToList();
            var engine = new ExcelEngine();
            var sheet = engine.Excel.Workbooks.Create(1).Worksheets[0];
            for (int c = 0; c < columns.Count; c++)
            {
                sheet.SetValue(1, c + 1, columns[c].HeaderText ?? columns[c].MappingName);
            }
            int r = 2;
            foreach (var row in dataGrid.Rows())
            {
                for (int c = 0; c < columns.Count; c++)
                {
                    var value = StandIn.ValueOf(row, columns[c].MappingName);
                    if (value is IConvertible number && IsNumber(value))
                    {
                        sheet.SetNumber(r, c + 1, number.ToDouble(null));
                    }
                    else
                    {
                        sheet.SetValue(r, c + 1, StandIn.TextOf(value));
                    }
                }
                r++;
            }
            return engine;
        }

        private static bool IsNumber(object value) =>
            value is byte || value is sbyte || value is short || value is ushort || value is int || value is uint
            || value is long || value is ulong || value is float || value is double || value is decimal;
    }
}
