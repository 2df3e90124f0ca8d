using System;

namespace ZaldaVia.RecoveryInfo
{
    [Serializable]
    public class MoveInIBardRecoveryInfo
    {
    }
}
