// Stand-in for the offline engine's node.exe. Mono unpacks the engine zip without run bits, but starts a
// managed .exe through mono: so this small program runs this machine's node with the same arguments,
// sharing stdin and stdout, and ends with node's exit code.
using System;
using System.Diagnostics;
using System.Linq;

static class Node
{
    static int Main(string[] args)
    {
        string line = string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));
        using (Process p = Process.Start(new ProcessStartInfo("node", line) { UseShellExecute = false }))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
