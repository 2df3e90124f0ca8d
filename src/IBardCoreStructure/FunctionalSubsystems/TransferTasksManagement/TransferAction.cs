/*
 * Three transfer kinds: one upload and two kinds of download.
 */
using System;

namespace IBardCoreStructure.FunctionalSubsystems.TransferTasksManagement
{
    public enum TransferAction
    {
        Upload,
        Download,
        DownloadForImmediateUse,
    }
}
