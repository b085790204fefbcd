// Stand-in for the zenbeRex Router service's executable: it does nothing, it only carries an assembly version.
namespace ZenberexRouter
{
    /// <summary>
    /// Entry point of the stand-in executable.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Does nothing: the real service is not rebuilt.
        /// </summary>
        public static void Main()
        {
        }
    }
}
