// Stand-in for the runtime of the code protector that the maker's builds are wrapped with. The
// protector itself is not part of this product, so Initialize does nothing.
namespace RuntimeProtection
{
    public static class Bootstrap
    {
        public static void Initialize()
        {
        }
    }
}
