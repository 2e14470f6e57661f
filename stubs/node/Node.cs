// Stand-in for node.exe in the game bundle: Install extracts the bundle without file permissions, and
// Mono still starts a managed .exe, so this runs the machine's own `node` with the same arguments,
// sharing standard input, output and error, and returns its exit code.
using System;
using System.Diagnostics;
using System.Linq;

static class Node {
    static int Main(string[] args) {
        ProcessStartInfo info = new ProcessStartInfo("node", String.Join(" ", args.Select(arg => "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")));
        info.UseShellExecute = false;
        using (Process node = Process.Start(info)) {
            node.WaitForExit();
            return node.ExitCode;
        }
    }
}
