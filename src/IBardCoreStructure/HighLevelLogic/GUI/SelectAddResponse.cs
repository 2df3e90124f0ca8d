/*
 * Result of IGui.ShowSelectFolderToMoveGui, carrying the chosen path as a string.
 */
using System;

namespace IBardCoreStructure.HighLevelLogic.GUI
{
    public class SelectAddResponse
    {
        public string FilePath { get; set; }
    }
}
