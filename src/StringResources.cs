/*
 * Maps integer ids to text. An id in the texts table gives its fixed text, some of which are
 * composite format strings. An id in protocolGuidIds gives a GUID string computed from the id. Any
 * other id gives its own decimal text. Both tables are filled once at type initialization and only
 * read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The string table of the ids the program uses; an unknown id gives the id as text
/// </summary>
public static class StringResources
{
    private static readonly Dictionary<int, string> texts = new Dictionary<int, string>
    {
        { 1875340682, "CrashRecoveryChronServant" },
        { 1875340573, "Missing-in-database {0}" },
        { 1875340671, "Not-up-to-date {0}, LastWriteTimeLocally = {1}, LastWriteTimeRemotely = {2}, LastTrasferStatus = {3}" },
        { 1875342719, "Subtree lock {0} (revision {1}, id {2}) was refused: the subtree is already locked" },
        { 1875342496, "Database backup is not available for this account." },
        { 1875342477, "File backup is not available for this account." },
        { 1875342546, "Network location backup is not available for this account." },
        { 1875337760, "N" },
        { 1875337768, "{{0x{0}, 0x{1}, 0x{2}, {{0x{3}, 0x{4}, 0x{5}, 0x{6}, 0x{7}, 0x{8}, 0x{9}, 0x{10}}}}}" },
    };

    /// <summary>
    /// The ids of GuidConstants.ProtocolGuid01..43. The product's protocol GUIDs are not in this repository:
    /// each id gives a stable name-based GUID (RFC 4122 version 3 over "IBard.ProtocolGuid.{id}").
    /// </summary>
    private static readonly HashSet<int> protocolGuidIds = new HashSet<int>
    {
        1875338731, 1875338558, 1875338501, 1875338600, 1875338431, 1875338370, 1875338473, 1875338300,
        1875338243, 1875338326, 1875339197, 1875339136, 1875339223, 1875339066, 1875339009, 1875339092,
        1875338939, 1875338894, 1875338965, 1875338808, 1875338767, 1875338834, 1875337657, 1875337612,
        1875337683, 1875337510, 1875337485, 1875337552, 1875337383, 1875337354, 1875337425, 1875337252,
        1875337227, 1875337310, 1875338149, 1875338120, 1875338207, 1875338018, 1875337993, 1875338076,
        1875337891, 1875337974, 1875337949,
    };

    public static string GetString(int id)
    {
        string text;
        if (texts.TryGetValue(id, out text))
            return text;
        if (protocolGuidIds.Contains(id))
            return NameBasedGuid("IBard.ProtocolGuid." + id).ToString("D");
        return id.ToString();
    }

    private static Guid NameBasedGuid(string name)
    {
        byte[] hash;
        using (MD5 md5 = MD5.Create())
        {
            // An MD5 digest is 16 bytes, the exact length of a Guid, so the copy below takes all
            // of it.
            hash = md5.ComputeHash(Encoding.UTF8.GetBytes(name));
        }
        byte[] bytes = new byte[16];
        Array.Copy(hash, bytes, 16);
        // Keeps the low four bits of byte 6 and sets its high four bits to 3.
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x30);
        // Keeps the low six bits of byte 8 and sets its top two bits to 10.
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes);
    }
}
