/*
 * Empty event data type that carries no fields of its own.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication.Actions.Share
{
    public class FileUnsharedWithUserEventArgs : EventArgs
    {
    }
}
