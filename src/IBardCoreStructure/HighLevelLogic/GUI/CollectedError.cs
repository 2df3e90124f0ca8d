/*
 * A message collected for the user, with a settable type and window flag. The nested Subsystem
 * enum tags the message's source, as IGui.PostBackgroundMessage shows.
 */
using System;

namespace IBardCoreStructure.HighLevelLogic.GUI
{
    public class CollectedError
    {
        public CollectedError(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
        public MessageType MessageType_ { get; set; }
        public bool IsWindowed { get; set; }
        public enum Subsystem
        {
            Backup,
            Client,
        }
    }
}
