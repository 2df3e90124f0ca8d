using System;

namespace MiddleLayerSubsystems
{
    public class CryptingProperties
    {
    }
}
