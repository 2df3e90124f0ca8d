/*
 * Selects which GUI IGuiDispatcher returns; InteractiveGui is the only value defined.
 */
using System;

namespace IBardCoreStructure.HighLevelLogic.GUI
{
    public enum GuiProviderContext
    {
        InteractiveGui,
    }
}
