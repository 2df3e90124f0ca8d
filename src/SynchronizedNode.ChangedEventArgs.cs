/*
 * The change event carries no data beyond the sender node itself.
 */
using System;

internal sealed partial class SynchronizedNode
{
    public class ChangedEventArgs : EventArgs
    {
    }
}
