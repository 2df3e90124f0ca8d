using System;

namespace ZaldaVia
{
    public class RemovedSynchronizationChronServant
    {
    }
}
