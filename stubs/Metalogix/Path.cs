// Stand-in for the path helper that 006 calls (Metalogix.IO.Path), which no package registry
// serves: it joins paths as System.IO.Path does.
namespace Metalogix.IO
{
    public static class Path
    {
        public static string Combine(string path1, string path2)
        {
            return System.IO.Path.Combine(path1, path2);
        }
    }
}
