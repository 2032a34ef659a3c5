/*
 * Log severity levels, numbered from Critical as 0 to Debug as 5.
 */
using GenericUtilsNet;

namespace CallHistoryReceiver
{
  public enum LogSeverity
  {
    Critical,
    Error,
    Warning,
    Info,
    Trace,
    Debug
  };
}
