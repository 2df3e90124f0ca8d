/*
 * Event data holding the id assigned to an add action.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication.Actions.Upload
{
    public class IdAssignedEventArgs : EventArgs
    {
        public long Id { get; set; }
    }
}
