using System;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace K2Data
{
  /// <summary>
  /// Writes the entries of the service to its event log and to the logger, when given, each headed by the class and the
  /// method that write it.
  /// </summary>
  public static class K2ServiceLog
  {
    public static void LogError(EventLog Log, ILogger Logger, string ClassName, string Method, string Message)
    {
      Write(Log, Logger, ClassName, Method, Message, EventLogEntryType.Error, null);
    }

    public static void LogInformation(EventLog Log, ILogger Logger, string ClassName, string Method, string Message)
    {
      Write(Log, Logger, ClassName, Method, Message, EventLogEntryType.Information, null);
    }

    /// <summary>
    /// Writes the information only when Verbose (callers pass their verbose setting for the details)
    /// </summary>
    public static void LogInformation(EventLog Log, ILogger Logger, string ClassName, string Method, string Message, bool Verbose)
    {
      if (Verbose)
        LogInformation(Log, Logger, ClassName, Method, Message);
    }

    public static void LogException(EventLog Log, ILogger Logger, string ClassName, string Method, Exception exception)
    {
      // A wrapped exception is told by the innermost one
      Exception Inner = exception.GetBaseException();
      Write(Log, Logger, ClassName, Method, Inner.GetType().FullName + ": " + Inner.Message, EventLogEntryType.Error, exception);
    }

    private static void Write(EventLog Log, ILogger Logger, string ClassName, string Method, string Message, EventLogEntryType Type, Exception exception)
    {
      string Entry = ClassName + "." + Method + ": " + Message;
      if (Log != null)
        Log.WriteEntry(Entry, Type);
      if (Logger != null)
        Logger.Log(Type == EventLogEntryType.Error ? LogLevel.Error : LogLevel.Information, new EventId(0), exception, Entry + " - {DT}", DateTime.UtcNow.ToLongDateString());
    }
  }
}
