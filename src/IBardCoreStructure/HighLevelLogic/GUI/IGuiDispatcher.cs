/*
 * Returns the IGui implementation for a given GuiProviderContext.
 */
using System;

namespace IBardCoreStructure.HighLevelLogic.GUI
{
    public interface IGuiDispatcher
    {
        IGui GetGui(GuiProviderContext context);
    }
}
