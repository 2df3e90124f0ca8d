using System;

namespace IBardCoreStructure.HighLevelLogic.GUI
{
    public class CollectedError
    {
        public CollectedError(string message) { }
        public MessageType MessageType_ { get; set; }
        public bool IsWindowed { get; set; }
        public enum Subsystem
        {
            Backup,
            Client,
        }
    }
}
