/*
 * A test entry point whose Main does nothing with its arguments.
 */
using DDSUtil;
using DDS;

namespace Test
{
    class Program
    {
        static void Main(string[] args)
        {
        }
    }
}
