// A stand-in for the PDF engine's licence server check. It always refuses, so the program
// stays in trial mode.
namespace SolidFramework.Licensing
{
    public static class License
    {
        public static bool Verify(string userName)
        {
            return false;
        }
    }
}
