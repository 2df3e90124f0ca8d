using System;
using IBardCoreStructure.HighLevelLogic;
using IBardCoreStructure.HighLevelLogic.GUI;
using IBardCoreStructure.RemoteCommunication;
using Utils.Chronic;

namespace ZaldaVia
{
    /// <summary>
    /// This servant fetches next user message
    /// </summary>
    public class UserMessagesChronServant : ChronServant
    {
        private readonly IUserQueriesFacade _userQueriesFacade;
        private readonly IGuiDispatcher _guiProvider;

        /// <summary>
        /// Scheduled from the current UTC time with a 60 minute period and a constant rest delay
        /// between runs.
        /// </summary>
        public UserMessagesChronServant(IUserQueriesFacade userQueriesFacade, IGuiDispatcher guiProvider)
            : base(DateTime.UtcNow, TimeSpan.FromMinutes(60), ChronType.None,
                   ServantRestDelayStrategy.ConstantPeriod, "UserMsgChronServant")
        {
            // Checked here so Serve never needs null checks on these fields.
            if(userQueriesFacade == null)
                throw new ArgumentNullException("userQueriesFacade");
            if(guiProvider == null)
                throw new ArgumentNullException("guiProvider");
            _userQueriesFacade = userQueriesFacade;
            _guiProvider = guiProvider;
        }

        /// <summary>
        /// Periodically asks user facade to give us next user message. If the message has any content, it is passed
        /// to the interactive UI to be shown to the user
        /// </summary>
        public override void Serve()
        {
            IUserMessage msg = _userQueriesFacade.GetNextUserMessage();
            // A null message or one without content shows no window.
            if(msg != null)
            {
                if(msg.HasMessage)
                {
                    _guiProvider.GetGui(GuiProviderContext.InteractiveGui).ShowUserMessagesWindow(msg);
                }
            }
        }
    }
}
