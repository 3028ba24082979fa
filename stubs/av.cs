/*
 * Stand-in for the program's hidden-strings table. It decodes nothing: each id is answered with
 * its own decimal text, the same text for the same id.
 */
using System.Globalization;

public static class av
{
    public static string my(int id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }
}
