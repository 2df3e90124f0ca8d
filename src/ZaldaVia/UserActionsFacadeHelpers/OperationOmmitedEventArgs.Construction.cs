/*
 * Builds these event arguments from an Action, handing it to SetEventArgs.
 */
using System;

namespace ZaldaVia.UserActionsFacadeHelpers
{
    public partial class OperationOmmitedEventArgs
    {
        public OperationOmmitedEventArgs(Action action)
        {
            SetEventArgs(action);
        }
    }
}
