// Stand-in for the IBard service (its web services, Spring API, rsync server and sign-in):
// what a sign-in returns.
using IBardCommon;
using IBardCoreStructure.Configuration;
using System;

namespace IBardService
{
    public class LogOnResult
    {
        public LogOnResult(string login, string sid, LogOnReturnInformation information, Features features)
        {
            Login = login;
            Sid = sid;
            Information = information;
            Features = features;
        }

        public string Login { get; private set; }
        public string Sid { get; private set; }
        public LogOnReturnInformation Information { get; private set; }
        public Features Features { get; private set; }
    }
}
