using IBardCoreStructure.HighLevelLogic.GUI;
using System;

namespace IBardCore.Utils
{
    public static class General
    {
        /// <summary>
        /// Keeps the GUI's processing bar for the scope of a long call. IGui offers no processing bar
        /// (its calls are messages and dialogs), so the keeper shows and hides nothing.
        /// </summary>
        public static IDisposable ProcessingBarGuiKeeper(IGui gui)
        {
            return new ResourceKeeper(() => { }, () => { });
        }
    }
}
