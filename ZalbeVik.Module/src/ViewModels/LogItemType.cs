/*
 * Severity of a log message, from plain information to error.
 */
namespace ZalbeVik.Module.ViewModels
{
    public enum LogItemType
    {
        Info,
        Success,
        Warning,
        Error
    }
}
