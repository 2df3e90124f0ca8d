/*
 * Holds 43 GUID values and a formatting helper. Each static field is built once, when the type
 * initializes, by passing a string fetched from StringResources by numeric id to the Guid
 * constructor. A string that does not parse makes that constructor throw FormatException, which
 * surfaces as a TypeInitializationException on the first use of the class. FormatGuid turns a GUID
 * into text using two more resource strings: one picks the Guid.ToString format, the other is a
 * composite format that receives the eleven pieces.
 */
using System;

sealed class GuidConstants
{
    /// <summary>
    /// Fields initialize in textual order, so ProtocolGuid01 is looked up and parsed first; each
    /// lookup and parse happens once per application domain, not on every read.
    /// </summary>
    public static Guid ProtocolGuid01 = new Guid(StringResources.GetString(1875338731));
    public static Guid ProtocolGuid02 = new Guid(StringResources.GetString(1875338558));
    public static Guid ProtocolGuid03 = new Guid(StringResources.GetString(1875338501));
    public static Guid ProtocolGuid04 = new Guid(StringResources.GetString(1875338600));
    public static Guid ProtocolGuid05 = new Guid(StringResources.GetString(1875338431));
    public static Guid ProtocolGuid06 = new Guid(StringResources.GetString(1875338370));
    public static Guid ProtocolGuid07 = new Guid(StringResources.GetString(1875338473));
    public static Guid ProtocolGuid08 = new Guid(StringResources.GetString(1875338300));
    public static Guid ProtocolGuid09 = new Guid(StringResources.GetString(1875338243));
    public static Guid ProtocolGuid10 = new Guid(StringResources.GetString(1875338326));
    public static Guid ProtocolGuid11 = new Guid(StringResources.GetString(1875339197));
    public static Guid ProtocolGuid12 = new Guid(StringResources.GetString(1875339136));
    public static Guid ProtocolGuid13 = new Guid(StringResources.GetString(1875339223));
    public static Guid ProtocolGuid14 = new Guid(StringResources.GetString(1875339066));
    public static Guid ProtocolGuid15 = new Guid(StringResources.GetString(1875339009));
    public static Guid ProtocolGuid16 = new Guid(StringResources.GetString(1875339092));
    public static Guid ProtocolGuid17 = new Guid(StringResources.GetString(1875338939));
    public static Guid ProtocolGuid18 = new Guid(StringResources.GetString(1875338894));
    public static Guid ProtocolGuid19 = new Guid(StringResources.GetString(1875338965));
    public static Guid ProtocolGuid20 = new Guid(StringResources.GetString(1875338808));
    public static Guid ProtocolGuid21 = new Guid(StringResources.GetString(1875338767));
    public static Guid ProtocolGuid22 = new Guid(StringResources.GetString(1875338834));
    public static Guid ProtocolGuid23 = new Guid(StringResources.GetString(1875337657));
    public static Guid ProtocolGuid24 = new Guid(StringResources.GetString(1875337612));
    public static Guid ProtocolGuid25 = new Guid(StringResources.GetString(1875337683));
    public static Guid ProtocolGuid26 = new Guid(StringResources.GetString(1875337510));
    public static Guid ProtocolGuid27 = new Guid(StringResources.GetString(1875337485));
    public static Guid ProtocolGuid28 = new Guid(StringResources.GetString(1875337552));
    public static Guid ProtocolGuid29 = new Guid(StringResources.GetString(1875337383));
    public static Guid ProtocolGuid30 = new Guid(StringResources.GetString(1875337354));
    public static Guid ProtocolGuid31 = new Guid(StringResources.GetString(1875337425));
    public static Guid ProtocolGuid32 = new Guid(StringResources.GetString(1875337252));
    public static Guid ProtocolGuid33 = new Guid(StringResources.GetString(1875337227));
    public static Guid ProtocolGuid34 = new Guid(StringResources.GetString(1875337310));
    public static Guid ProtocolGuid35 = new Guid(StringResources.GetString(1875338149));
    public static Guid ProtocolGuid36 = new Guid(StringResources.GetString(1875338120));
    public static Guid ProtocolGuid37 = new Guid(StringResources.GetString(1875338207));
    public static Guid ProtocolGuid38 = new Guid(StringResources.GetString(1875338018));
    public static Guid ProtocolGuid39 = new Guid(StringResources.GetString(1875337993));
    public static Guid ProtocolGuid40 = new Guid(StringResources.GetString(1875338076));
    public static Guid ProtocolGuid41 = new Guid(StringResources.GetString(1875337891));
    public static Guid ProtocolGuid42 = new Guid(StringResources.GetString(1875337974));
    public static Guid ProtocolGuid43 = new Guid(StringResources.GetString(1875337949));

    public static string FormatGuid(Guid guid)
    {
        // This string must be at least 32 characters long, because the last Substring reads
        // characters 30 and 31; a shorter result makes Substring throw
        // ArgumentOutOfRangeException.
        string digits = guid.ToString(StringResources.GetString(1875337760));
        string format = StringResources.GetString(1875337768);
        // The widths 8, 4 and 4, followed by eight pieces of 2, add up to 32 characters, the same
        // widths Guid's fields take in hexadecimal (Data1, Data2, Data3, then each byte of Data4).
        object[] parts = new object[11];
        parts[0] = digits.Substring(0, 8);
        parts[1] = digits.Substring(8, 4);
        parts[2] = digits.Substring(12, 4);
        // From offset 16 on, every two-character piece is its own argument (offsets 16, 18, …, 30
        // fill parts[3] to parts[10]), so the composite format can put separators or prefixes
        // between single bytes.
        parts[3] = digits.Substring(16, 2);
        parts[4] = digits.Substring(18, 2);
        parts[5] = digits.Substring(20, 2);
        parts[6] = digits.Substring(22, 2);
        parts[7] = digits.Substring(24, 2);
        parts[8] = digits.Substring(26, 2);
        parts[9] = digits.Substring(28, 2);
        parts[10] = digits.Substring(30, 2);
        // The format string may reference only indexes 0 to 10; a placeholder such as {11} makes
        // string.Format throw FormatException.
        return string.Format(format, parts);
    }
}
