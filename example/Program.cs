/*
 * Runs one WinCoreKernel session from the command line. It connects with the JSON config given as
 * the first argument, reports the status, drains the queued events, disconnects and drains them
 * again. It exits with 1 and a usage line when no argument is given, and with 0 otherwise, even
 * when a call fails.
 */
using System;
using WinCore.Kernel;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- '<JSON config>'");
    return 1;
}

using var kernel = new WinCoreKernel();

PrintResult("Connect", kernel.Connect(args[0]));

var status = kernel.Status();
if (status.Success)
{
    Console.WriteLine($"Status: {status.Status}, Uptime: {status.Uptime?.ToString() ?? "none"}");
}
else
{
    PrintResult("Status", status);
}

PrintEvents(kernel.Events());
PrintResult("Disconnect", kernel.Disconnect());
// The first drain emptied the backlog, so this one shows only what Disconnect queued.
PrintEvents(kernel.Events());
return 0;

static void PrintResult(string call, KernelResult result) =>
    Console.WriteLine($"{call}: Success={result.Success}, ErrorCode={result.ErrorCode}, " +
                      $"ErrorMessage={result.ErrorMessage}, ErrorFull={result.ErrorFull}");

static void PrintEvents(KernelEventsResult result)
{
    if (!result.Success)
    {
        // A failed events result passes as a KernelResult, so it prints the same error fields as
        // the other calls.
        PrintResult("Events", result);
        return;
    }

    Console.WriteLine($"Events: Count={result.Count}");
    foreach (var e in result.Events)
    {
        Console.WriteLine($"  {e.Type} at {e.Timestamp}");
        // A null Data is replaced by an empty dictionary. Printing each value's runtime type shows
        // whether a number came back as long or double.
        foreach (var (key, value) in e.Data ?? new())
        {
            Console.WriteLine($"    {key} = {value} ({value.GetType()})");
        }
    }
}
