/*
 * Builds these event arguments from an exception, handing it to SetEventArgs.
 */
using System;

namespace ZaldaVia.UserActionsFacadeHelpers
{
    public partial class OperationWorkerEventArgs
    {
        public OperationWorkerEventArgs(Exception exception)
        {
            SetEventArgs(exception);
        }
    }
}
