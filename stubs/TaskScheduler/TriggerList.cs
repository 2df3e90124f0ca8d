using System;

namespace TaskScheduler
{
    public class TriggerList
    {
        public int Count { get; set; }
        public void Clear() { throw new NotImplementedException(); }
        public int Add(Trigger trigger) { throw new NotImplementedException(); }
    }
}
