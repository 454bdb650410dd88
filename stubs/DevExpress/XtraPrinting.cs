/*
 * Replacement of DevExpress for these machines: the export of grids to one Excel workbook, a
 * worksheet for each link. The .xlsx itself is written by ClosedXML.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using ClosedXML.Excel;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraPrinting;

namespace DevExpress.XtraPrinting
{
    /// <summary>
    /// Empty here, with none of the document building, preview or printing of the DevExpress class;
    /// it is only handed on to the links.
    /// </summary>
    public class PrintingSystem : System.ComponentModel.Component { }

    /// <summary>Prints (here: exports) one GridControl.</summary>
    public class PrintableComponentLink
    {
        public PrintableComponentLink(PrintingSystem ps) { PrintingSystem = ps; }
        public PrintingSystem PrintingSystem { get; }
        public GridControl Component { get; set; }
    }

    public enum XlsxExportMode { SingleFilePageByPage }

    public class XlsxExportOptions
    {
        public XlsxExportMode ExportMode { get; set; }
    }
}

namespace DevExpress.XtraPrintingLinks
{
    /// <summary>Joins its Links into one document, each on its own page after CreatePageForEachLink.</summary>
    public class CompositeLink : System.ComponentModel.Component
    {
        public CompositeLink(PrintingSystem ps) { PrintingSystem = ps; }
        public PrintingSystem PrintingSystem { get; }
        public List<PrintableComponentLink> Links { get; } = new List<PrintableComponentLink>();

        /// <summary>Each link is always exported on its own page here.</summary>
        public void CreatePageForEachLink() { }

        /// <summary>
        /// Writes each link's grid on a worksheet of its own, as its view shows it: the caption
        /// where shown, the visible column captions, then the rows.
        /// </summary>
        public void ExportToXlsx(string path, XlsxExportOptions options)
        {
            // The options argument is never read: every export gives each link that has a grid
            // view its own worksheet, while DevExpress reads ExportMode to choose between the
            // whole document on one sheet, a sheet per page, or a file per page.
            using (var book = new XLWorkbook())
            {
                foreach (PrintableComponentLink link in Links)
                {
                    GridView view = link.Component == null ? null : link.Component.MainView;
                    if (view == null) continue;
                    IXLWorksheet sheet = book.Worksheets.Add(SheetName(book, view, book.Worksheets.Count + 1));
                    Write(sheet, view);
                    sheet.Columns().AdjustToContents();
                }
                if (book.Worksheets.Count == 0) book.Worksheets.Add("Page 1");
                book.SaveAs(path);
            }
        }

        private static string SheetName(XLWorkbook book, GridView view, int page)
        {
            string name = view.OptionsView.ShowViewCaption && !string.IsNullOrWhiteSpace(view.ViewCaption) ? view.ViewCaption : "Page " + page;
            foreach (char c in "[]:*?/\\") name = name.Replace(c, ' ');
            name = name.Length > 31 ? name.Substring(0, 31) : name;
            string unique = name;
            for (int n = 2; book.Worksheets.Contains(unique); n++)
                unique = (name.Length > 26 ? name.Substring(0, 26) : name) + " (" + n + ")";
            return unique;
        }

        private static void Write(IXLWorksheet sheet, GridView view)
        {
            int row = 1;
            GridColumn[] columns = view.VisibleColumns;
            if (view.OptionsView.ShowViewCaption)
            {
                sheet.Cell(row, 1).Value = view.ViewCaption;
                sheet.Cell(row++, 1).Style.Font.Bold = true;
            }
            for (int c = 0; c < columns.Length; c++)
            {
                sheet.Cell(row, c + 1).Value = columns[c].Caption ?? columns[c].FieldName;
                sheet.Cell(row, c + 1).Style.Font.Bold = true;
            }
            row++;
            IList list = view.List;
            if (list == null) return;
            for (int r = 0; r < list.Count; r++, row++)
                for (int c = 0; c < columns.Length; c++)
                {
                    object value = view.GetRowCellValue(r, columns[c].FieldName);
                    if (value == null || value == DBNull.Value) continue;
                    IXLCell cell = sheet.Cell(row, c + 1);
                    cell.Value = value;
                    if (value is string) cell.SetDataType(XLDataType.Text);
                    string format = columns[c].DisplayFormat.FormatString;
                    if (format == "d")
                        cell.Style.DateFormat.Format = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
                    else if (format.StartsWith("N") && format.Length > 1)
                        cell.Style.NumberFormat.Format = "#,##0" + (format == "N0" ? "" : "." + new string('0', int.Parse(format.Substring(1))));
                }
        }
    }
}
