// 替身：NuGet 包 ExcelDataReader.DataSet 在本机的包源里没有，这里是它被调用到的那一小部分
// （AsDataSet、ExcelDataSetConfiguration、ExcelDataTableConfiguration.UseHeaderRow），按调用方写成，
// 把 IExcelDataReader 的每张工作表读成一个 DataTable。
using System.Data;

namespace ExcelDataReader;

public sealed class ExcelDataTableConfiguration
{
    public bool UseHeaderRow { get; set; }
}

public sealed class ExcelDataSetConfiguration
{
    public Func<IExcelDataReader, ExcelDataTableConfiguration>? ConfigureDataTable { get; set; }
}

public static class ExcelDataReaderExtensions
{
    public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration? configuration = null)
    {
        var dataSet = new DataSet();
        do
        {
            var useHeaderRow = configuration?.ConfigureDataTable?.Invoke(reader).UseHeaderRow ?? false;
            var table = new DataTable(reader.Name);
            var first = true;
            while (reader.Read())
            {
                while (table.Columns.Count < reader.FieldCount)
                {
                    var i = table.Columns.Count;
                    var header = useHeaderRow && first ? Convert.ToString(reader.GetValue(i))?.Trim() : null;
                    table.Columns.Add(string.IsNullOrEmpty(header) ? "Column" + i : header, typeof(object));
                }
                if (useHeaderRow && first)
                {
                    first = false;
                    continue;
                }
                first = false;
                var values = new object[table.Columns.Count];
                for (var i = 0; i < values.Length; i++) values[i] = i < reader.FieldCount ? reader.GetValue(i) ?? DBNull.Value : DBNull.Value;
                table.Rows.Add(values);
            }
            dataSet.Tables.Add(table);
        }
        while (reader.NextResult());
        return dataSet;
    }
}
