// Stand-in for the maker's ExcelBuilder helper library: turns a separated text file into an .xlsx workbook, with ClosedXML doing the work.
using ClosedXML.Excel;

namespace ExcelBuilderNS
{
    public static class ExcelBuilder
    {
        /// <summary>Writes each line's cells, split at the separator and with the text qualifier (if any) taken off, into the first sheet.</summary>
        public static void ConvertFromTextFile(string textFile, char separator, string textQualifier, string excelFile)
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.AddWorksheet("Sheet1");
            var lines = File.ReadAllLines(textFile);
            for (int row = 0; row < lines.Length; row++)
            {
                var cells = lines[row].Split(separator);
                for (int col = 0; col < cells.Length; col++)
                {
                    sheet.Cell(row + 1, col + 1).Value = textQualifier == "" ? cells[col] : cells[col].Trim(textQualifier.ToCharArray());
                }
            }

            workbook.SaveAs(excelFile);
        }
    }
}
