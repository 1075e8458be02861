namespace Administration.Data.Utility
{
    // The property is no column of the spreadsheet: it is neither read, written nor expected
    [AttributeUsage(AttributeTargets.Property)]
    public class ExcelIgnoreAttribute : Attribute
    {
    }
}
