// Stand-in for the bundled components (ValvatroUser.exe, ValvatroPcCliente.exe): appends its own file
// name and working directory to the file named by STUBS_LOG (standard output when unset) and exits
// with COMPONENT_EXIT_CODE (0 when unset).
using System;
using System.IO;

internal static class Component
{
    private static int Main()
    {
        var line = Path.GetFileName(typeof(Component).Assembly.Location) + " " + Environment.CurrentDirectory;
        var log = Environment.GetEnvironmentVariable("STUBS_LOG");
        if (string.IsNullOrEmpty(log))
        {
            Console.WriteLine(line);
        }
        else
        {
            File.AppendAllText(log, line + Environment.NewLine);
        }

        int.TryParse(Environment.GetEnvironmentVariable("COMPONENT_EXIT_CODE"), out var exitCode);
        return exitCode;
    }
}
