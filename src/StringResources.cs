using System;

public static class StringResources
{
    public static string GetString(int id) { throw new NotImplementedException(); }
}
