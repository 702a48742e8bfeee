// Stand-in for the host program's Tools.Logger: named logs, each written to a file in
// Logger.Directory and echoed to the console.
namespace Tools
{
    public static class Logger
    {
        /// <summary>Where the log files go; the host program points it at its data directory.</summary>
        public static string Directory { get; set; } = "log";

        public static LogFile HTTP { get; } = new LogFile("HTTP");
        public static LogFile Sync { get; } = new LogFile("Sync");
        public static LogFile Sound { get; } = new LogFile("Sound");
        public static LogFile OBS { get; } = new LogFile("OBS");
        public static LogFile UI { get; } = new LogFile("UI");
        public static LogFile CrashLogger { get; } = new LogFile("Crash");
    }

    public class LogFile
    {
        private readonly object sync = new object();

        public string Name { get; }

        public LogFile(string name) { Name = name; }

        public string FilePath => Path.Combine(Logger.Directory, Name + ".log");

        public void Log(object sender, string text)
        {
            string source = sender is Type type ? type.Name : sender?.GetType().Name;
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Name}] {source}: {text}";
            lock (sync)
            {
                Console.WriteLine(line);
                System.IO.Directory.CreateDirectory(Logger.Directory);
                File.AppendAllText(FilePath, line + Environment.NewLine);
            }
        }

        public void LogException(object sender, Exception e) => Log(sender, e.ToString());

        public string GetContents()
        {
            lock (sync) return File.Exists(FilePath) ? File.ReadAllText(FilePath) : "";
        }

        public void Clear()
        {
            lock (sync) if (File.Exists(FilePath)) File.Delete(FilePath);
        }
    }
}
