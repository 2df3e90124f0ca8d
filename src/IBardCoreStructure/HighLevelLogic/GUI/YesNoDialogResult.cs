/*
 * Answer returned by IGui.ShowYesNoDialog, either Yes or No.
 */
using System;

namespace IBardCoreStructure.HighLevelLogic.GUI
{
    public enum YesNoDialogResult
    {
        Yes,
        No,
    }
}
