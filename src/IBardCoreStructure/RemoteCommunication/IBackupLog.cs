/*
 * Empty interface that declares no members.
 */
using System;

namespace IBardCoreStructure.RemoteCommunication
{
    public interface IBackupLog
    {
    }
}
