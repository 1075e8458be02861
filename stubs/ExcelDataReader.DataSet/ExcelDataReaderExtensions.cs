// Replaces the package ExcelDataReader.DataSet, which cannot be had here: reads a whole workbook into a DataSet.
using System.Data;

namespace ExcelDataReader
{
    public class ExcelDataSetConfiguration
    {
        public Func<IExcelDataReader, ExcelDataTableConfiguration>? ConfigureDataTable { get; set; }
    }

    public class ExcelDataTableConfiguration
    {
        public bool UseHeaderRow { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        // One DataTable a sheet; with UseHeaderRow the first row names the columns. An empty cell, or one
        // holding an empty text, is DBNull.
        public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration configuration)
        {
            var dataSet = new DataSet();
            do
            {
                var tableConfiguration = configuration.ConfigureDataTable?.Invoke(reader) ?? new ExcelDataTableConfiguration();
                var table = dataSet.Tables.Add(reader.Name);
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    table.Columns.Add($"Column{i}", typeof(object));
                }
                if (tableConfiguration.UseHeaderRow && reader.Read())
                {
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        var name = Convert.ToString(reader.GetValue(i));
                        if (!string.IsNullOrEmpty(name) && !table.Columns.Contains(name))
                        {
                            table.Columns[i].ColumnName = name;
                        }
                    }
                }
                while (reader.Read())
                {
                    table.Rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i) is null or "" ? DBNull.Value : reader.GetValue(i)).ToArray());
                }
            } while (reader.NextResult());
            return dataSet;
        }
    }
}
