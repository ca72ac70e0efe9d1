/*
 * Named pixel sizes, each a power of two, halving from 16384 down to 512.
 */
namespace SpacePortRhino7.Utilities
{
    public static class Resolutions
    {
        public const int _16K = 16384;
        public const int _8K = 8192;
        public const int _4K = 4096;
        public const int _2K = 2048;
        public const int _1K = 1024;
        public const int _512 = 512;
    }
}
