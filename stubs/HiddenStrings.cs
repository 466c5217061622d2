// Stand-in for the program's hidden strings (StringDecoder in the tray, StringTable in the relay):
// no decoder and no table of texts, each id gives the placeholder "#" + id.
namespace TorlevikApi
{
    public static class StringDecoder
    {
        public static string Decode(int id)
        {
            return "#" + id;
        }
    }

    public static class StringTable
    {
        public static string Get(int id)
        {
            return "#" + id;
        }
    }
}
