/*
 * Looks up strings keyed by the StringResources type. Each static helper forwards id and s, plus
 * an optional language list, to the StringManager method of the same name with
 * typeof(StringResources).
 */
namespace TELTATRO.ConsoleLicensingKit
{
    using TELTATRO.CoreKit;

    internal abstract class StringResources : StringManager
    {
        public static string Get(int id, string s)
        {
            return Get(typeof(StringResources), id, s);
        }

        public static string Get(StringList langs, int id, string s)
        {
            return Get(langs, typeof(StringResources), id, s);
        }

        public static string GetSL(int id, string s)
        {
            return GetSL(typeof(StringResources), id, s);
        }
    }
}
