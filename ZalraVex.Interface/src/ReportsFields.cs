/*
 * Holds one settable string of report data, with no checks.
 */
namespace ZalraVex.Interface
{
    public class ReportsFields
    {
        public string ReportData { get; set; }
    }
}
