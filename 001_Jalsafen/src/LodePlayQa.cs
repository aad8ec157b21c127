/*
 * Static Command entry point; its body takes no action on the string.
 */
namespace Jalsafen
{
    public static class LodePlayQa
    {
        public static void Command(string command)
        {
        }
    }
}
