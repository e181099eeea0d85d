/*
 * Builds the fixed English texts that the request service writes to its log, with the subscription
 * filled in by String.Format.
 */
using System;

namespace UPData
{
  /// <summary>
  /// Texts of the request service's log
  /// </summary>
  public static class UPTranslate
  {
    public static string noSubscriptionWS(string Subscription)
    {
      return String.Format("No web service is configured for subscription {0}.", Subscription);
    }

    public static string requestLocked()
    {
      return "Request locked.";
    }

    public static string requestExecuted()
    {
      return "Request executed.";
    }
  }
}
