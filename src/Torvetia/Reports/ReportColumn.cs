/*
 * Holds one report column's settings as settable properties: data key, header, numeric, hidden and
 * summable flags, and a format string.
 */
namespace Torvetia.Reports
{
    public sealed class ReportColumn
    {
        public string Key { get; set; }             // ключ строки данных
        public string Header { get; set; }
        public bool Numeric { get; set; }
        public bool Hidden { get; set; }
        public bool Summable { get; set; }
        public string Format { get; set; }          // для дат/чисел
    }
}
