// Stand-in for the game runtime (runtime/beatlesrockband-guitar.exe), which this machine cannot
// run. It writes the arguments it receives, one a line, to the log that --log_file= names
// (relative to its working directory, which GameFiles.Start sets to runtime/) and exits 0.
using System.IO;
using System.Linq;

static class GameRuntime {
    static int Main(string[] args) {
        string log = args.Where(a => a.StartsWith("--log_file=")).Select(a => a.Substring("--log_file=".Length)).FirstOrDefault();
        if (log != null) { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(log))); File.WriteAllLines(log, args); }
        return 0;
    }
}
