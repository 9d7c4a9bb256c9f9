/*
 * Reporting targets; getVTSUrl sends production to its default case.
 */
namespace ZalraVex.Interface
{
    public enum eReportingEndpoint
    {
        production,
        preview,
        local,
        dev,
        staging
    }
}
