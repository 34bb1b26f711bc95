// Part of the stand-ins for the Google Sheets values API and I2 Localization: the CSV reader both use, and the example scene's master asset too (RFC 4180 quotes, "" escapes).
using System.Collections.Generic;
using System.Text;

namespace GoogleSheets
{
    public static class Csv
    {
        public static List<string[]> Parse(string text)
        {
            var rows = new List<string[]>();
            var row = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c != '"') cell.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { row.Add(cell.ToString()); cell.Clear(); }
                else if (c == '\n' || c == '\r')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    EndRow(rows, row, cell);
                }
                else cell.Append(c);
            }
            EndRow(rows, row, cell);
            return rows;
        }

        static void EndRow(List<string[]> rows, List<string> row, StringBuilder cell)
        {
            row.Add(cell.ToString());
            cell.Clear();
            if (row.Count > 1 || row[0].Length > 0) rows.Add(row.ToArray()); // blank lines are skipped
            row.Clear();
        }
    }
}
