/*
 * Severities that Logger writes by name.
 */
namespace Torritix.Services.PHome.Log
{
    public enum LogLevel
    {
        Debug,
        Info,
        Error
    }
}
