// Stand-in for the IBard WPF client (the GUI is not part of this program): hands out the console GUI.
using IBardCoreStructure.HighLevelLogic.GUI;

namespace IBardGui
{
    public class ConsoleGuiDispatcher : IGuiDispatcher
    {
        public ConsoleGuiDispatcher()
        {
            Gui = new ConsoleGui();
        }

        /// <summary>The one GUI every context gets; callers set its answers.</summary>
        public ConsoleGui Gui { get; private set; }

        public IGui GetGui(GuiProviderContext context)
        {
            return Gui;
        }
    }
}
