using IBardCoreStructure.HighLevelLogic.GUI;
using System;

namespace IBardCore.Utils
{
    public static class General
    {
        public static IDisposable ProcessingBarGuiKeeper(IGui gui) { throw new NotImplementedException(); }
    }
}
