/*
 * Fixed English texts: two column captions, and two failure messages that append a numeric code to
 * a description, so code 5 ends in ": #5".
 */
using System;

internal sealed class Messages
{
    public static string[] Captions;
    static Messages()
    {
        Captions = new [] { "Time, UTC", "Tool" };
    }

    public static string FormatTimeConversionFailedMessage(int code)
    {
      return String.Format("{0}: #{1}", "File version time conversion from local to UTC has failed", code);
    }

    public static string FormatInstanceLockFailedMessage(int code)
    {
      return String.Format("{0}: #{1}", "Application instance lock has failed", code);
    }
}
