using System;
using ZaldaVia.HotTests;

namespace ZaldaVia.HotTests {
    /// <summary>
    /// Represents a callback function for logging information about hot test progress.
    /// </summary>
    /// <param name="message">
    /// New message about progress.
    /// </param>
    public delegate void LoggerFunction(String message);
}
