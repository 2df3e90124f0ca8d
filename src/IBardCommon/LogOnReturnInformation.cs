using System;

namespace IBardCommon
{
    public class LogOnReturnInformation
    {
        public bool IsAdmin { get; set; }
        public bool VersioningAvailable { get; set; }
        public bool IsPartner { get; set; }
        public bool IsCorporate { get; set; }
    }
}
