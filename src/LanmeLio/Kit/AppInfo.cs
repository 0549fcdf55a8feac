namespace LanmeLio.Kit
{
    /// <summary>
    /// The name and version of the running program, set once by Main before anything else runs.
    /// </summary>
    internal static class AppInfo
    {
        public static string ProductName { get; private set; }
        /// <summary>
        /// Lower case and without spaces: it names the program's folder for its error log.
        /// </summary>
        public static string ShortName { get; private set; }
        public static string Version { get; private set; }

        public static void Init(string productName, string shortName, string version)
        {
            ProductName = productName;
            ShortName = shortName;
            Version = version;
        }
    }
}
