// Stand-in for the Xamarin.CommunityToolkit library: XCT.Init, which the app calls once at start so the toolkit is loaded.
namespace Xamarin.CommunityToolkit.Helpers
{
    public static class XCT
    {
        /// <summary>
        /// Nothing to set up: as in the toolkit, the call only makes sure the assembly is referenced and loaded.
        /// </summary>
        public static void Init()
        {
        }
    }
}
