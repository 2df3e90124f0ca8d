/*
 * Three user kinds; Individual is the default value zero.
 */
using System;

namespace IBardCommon
{
    public enum UserType
    {
        Individual,
        Corporate,
        Partner,
    }
}
