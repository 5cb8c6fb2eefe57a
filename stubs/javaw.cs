// Stand-in for the Java runtime's entrypoint (bin/javaw.exe of the runtime package), a host
// program that is not rebuilt here. Called as "-jar <file>", it prints its arguments and exits 0
// when that file exists; otherwise it says it cannot access the jar file and exits 1, as Java does.
using System;
using System.IO;

internal static class JavaStandIn {
    private static int Main(string[] args) {
        Console.WriteLine("javaw " + string.Join(" ", args));
        if (args.Length == 2 && args[0] == "-jar" && File.Exists(args[1])) return 0;
        Console.Error.WriteLine("Error: Unable to access jarfile " + (args.Length > 1 ? args[1] : ""));
        return 1;
    }
}
