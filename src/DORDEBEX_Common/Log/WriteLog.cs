namespace DORDEBEX_Common.Log
{
    public static class WriteLog
    {
        private static readonly object FileLock = new object();

        /// <summary>
        /// Appends a timestamped line to Log/{folder}/{file}.txt under the working directory.
        /// </summary>
        public static void Write_Log(string folder, string file, string title, string content)
        {
            lock (FileLock)
            {
                string directory = Path.Combine(Directory.GetCurrentDirectory(), "Log", folder);
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, file + ".txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{title}] {content}{Environment.NewLine}");
            }
        }
    }
}
