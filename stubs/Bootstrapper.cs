// Stand-in for the packer's runtime that the shipped program starts first; it has nothing to set up here.
namespace TorlevikApi
{
    public static class Bootstrapper
    {
        public static void Initialize()
        {
        }
    }
}
