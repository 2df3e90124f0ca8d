/*
 * An empty public class without members, state or behavior.
 */
using System;

namespace IBardCore.Communication.WebServices
{
    public class Consumer
    {
    }
}
