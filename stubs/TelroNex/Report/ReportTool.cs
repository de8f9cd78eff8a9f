// Stand-in for the accounting product's report engine, TelroNex.Report.ReportTool and
// TelroNex.Report.ReportInfo: exports a report's data under one of the book's report layouts (the
// DefaultReport and Report tables) to a file. The stand-in has no layout designs: every layout
// prints the data plainly as a PDF (see PdfWriter), the one export format it offers.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.Report
{
    public enum ExportFormat
    {
        Pdf
    }

    /// <summary>
    /// The printer options of an export; the stand-in prints to a file only, so there are none.
    /// </summary>
    public class PrintOption
    {
    }

    /// <summary>
    /// The criteria of a report data source; the stand-in's data sources take none.
    /// </summary>
    public class ReportCriteria
    {
    }

    /// <summary>
    /// What an export prints besides its data: the layout name, a caption (the report type when
    /// blank), the criteria line, and the report type whose layouts are searched.
    /// </summary>
    public class ReportInfo
    {
        public ReportInfo(string reportName, string caption, string criteriaText, string key)
        {
            ReportName = reportName;
            Caption = caption;
            CriteriaText = criteriaText;
            Key = key;
        }

        public string ReportName { get; private set; }
        public string Caption { get; private set; }
        public string Key { get; private set; }
        public string CriteriaText { get; set; }
        public string DocType { get; set; }
    }

    public static class ReportTool
    {
        public static void ExportReportByName(string reportName, object dataSource, UserSession userSession, PrintOption printOption, ReportInfo reportInfo, string outPath, ExportFormat format)
        {
            DataSet data = dataSource as DataSet;
            if (data == null && dataSource is DataTable)
            {
                data = new DataSet();
                data.Tables.Add(((DataTable)dataSource).Copy());
            }
            if (data == null) throw new ArgumentException("Report data source must be a DataSet or a DataTable.");
            Export(userSession.DBSetting.Store, data, reportInfo.DocType, reportName, reportInfo.Caption, reportInfo.CriteriaText, outPath);
        }

        /// <summary>
        /// Refuses a layout name the report type does not have. The PDF shows the company, the
        /// caption and layout, the criteria, then each table: the first as "column value" fields
        /// when it has one row, every other as rows under a header line. Key columns and columns
        /// that are blank in every row are left out.
        /// </summary>
        internal static void Export(StandInStore store, DataSet data, string reportType, string reportName, string caption, string criteriaText, string outPath)
        {
            if (Convert.ToInt64(store.Scalar("SELECT COUNT(*) FROM (SELECT ReportType, ReportName FROM DefaultReport UNION ALL SELECT ReportType, ReportName FROM Report) WHERE ReportType = ? AND ReportName = ?", reportType ?? "", reportName ?? "")) == 0)
                throw new ArgumentException("Report layout was not found: " + reportType + " / " + reportName);
            string title = (string.IsNullOrWhiteSpace(caption) ? reportType : caption) + " - " + reportName;
            var pdf = new PdfWriter(title);
            pdf.Heading(Convert.ToString(store.Scalar("SELECT CompanyName FROM Profile LIMIT 1")), 14);
            pdf.Heading(title);
            if (!string.IsNullOrWhiteSpace(criteriaText)) pdf.Line(criteriaText);
            foreach (DataTable table in data.Tables)
            {
                List<DataColumn> columns = table.Columns.Cast<DataColumn>()
                    .Where(column => !column.ColumnName.EndsWith("Key", StringComparison.Ordinal) && table.Rows.Cast<DataRow>().Any(row => Cell(row[column]) != "")).ToList();
                pdf.Gap();
                pdf.Heading(table.TableName, 10);
                if (table == data.Tables[0] && table.Rows.Count == 1)
                {
                    for (int i = 0; i < columns.Count; i += 2)
                        pdf.Row(columns.Skip(i).Take(2).SelectMany(column => new[] { column.ColumnName, Cell(table.Rows[0][column]) }).ToList());
                    continue;
                }
                columns = columns.Take(10).ToList();
                if (columns.Count > 0) pdf.Row(columns.Select(column => column.ColumnName).ToList(), true);
                foreach (DataRow row in table.Rows) pdf.Row(columns.Select(column => Cell(row[column])).ToList());
                if (table.Rows.Count == 0) pdf.Line("No rows.");
            }
            pdf.Save(outPath);
        }

        private static string Cell(object value)
        {
            if (value is DateTime) return ((DateTime)value).ToString(((DateTime)value).TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            if (value is decimal || value is double) return Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString("#,0.00##", CultureInfo.InvariantCulture);
            return value == DBNull.Value ? "" : Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }
    }
}
