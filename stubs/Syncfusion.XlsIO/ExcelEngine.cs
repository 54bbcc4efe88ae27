// Stand-in for Syncfusion.XlsIO (Excel workbooks): ExcelEngine, IApplication, IWorkbooks, IWorkbook, IWorksheets,
// IWorksheet, handing on to ClosedXML. The grid's Excel export fills the workbook; the app saves and closes it.
using System;
using System.Collections.Generic;
using System.IO;
using ClosedXML.Excel;

namespace Syncfusion.XlsIO
{
    public interface IApplication
    {
        IWorkbooks Workbooks { get; }
    }

    public interface IWorkbooks
    {
        IWorkbook this[int index] { get; }
        IWorkbook Create(int worksheetsQuantity);
    }

    public interface IWorkbook
    {
        IWorksheets Worksheets { get; }
        void SaveAs(Stream stream);
        void Close();
    }

    public interface IWorksheets
    {
        IWorksheet this[int index] { get; }
    }

    public interface IWorksheet
    {
        void SetValue(int iRow, int iColumn, string value);
        void SetNumber(int iRow, int iColumn, double value);
    }

    public class ExcelEngine : IDisposable
    {
        private readonly Application excel = new Application();

        public IApplication Excel => excel;

        public void Dispose()
        {
            foreach (var workbook in excel.Books.ToArray())
            {
                workbook.Close();
            }
        }

        private sealed class Application : IApplication, IWorkbooks
        {
            public readonly List<Workbook> Books = new List<Workbook>();

            public IWorkbooks Workbooks => this;
            public IWorkbook this[int index] => Books[index];

            public IWorkbook Create(int worksheetsQuantity)
            {
                var workbook = new Workbook(this, new XLWorkbook());
                for (int i = 1; i <= Math.Max(1, worksheetsQuantity); i++)
                {
                    workbook.Book.Worksheets.Add("Sheet" + i);
                }
                Books.Add(workbook);
                return workbook;
            }
        }

        private sealed class Workbook : IWorkbook, IWorksheets
        {
            private readonly Application owner;
            public readonly XLWorkbook Book;

            public Workbook(Application owner, XLWorkbook book)
            {
                this.owner = owner;
                Book = book;
            }

            public IWorksheets Worksheets => this;
            public IWorksheet this[int index] => new Worksheet(Book.Worksheet(index + 1));

            public void SaveAs(Stream stream) => Book.SaveAs(stream);

            public void Close()
            {
                if (owner.Books.Remove(this))
                {
                    Book.Dispose();
                }
            }
        }

        private sealed class Worksheet : IWorksheet
        {
            private readonly IXLWorksheet sheet;

            public Worksheet(IXLWorksheet sheet)
            {
                this.sheet = sheet;
            }

            public void SetValue(int iRow, int iColumn, string value) => sheet.Cell(iRow, iColumn).SetValue(value);
            public void SetNumber(int iRow, int iColumn, double value) => sheet.Cell(iRow, iColumn).SetValue(value);
        }
    }
}
