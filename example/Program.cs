/*
 * Times a 50 ms sleep and a loop summing one to a million with Instrumentation, logging to the
 * folder or .mdb path given as the only argument, then prints the database path.
 */
using System;
using System.Threading;
using ValriRen.Code;

if (args.Length != 1) {
    Console.Error.WriteLine("usage: dotnet run --project example -- <folder or .mdb path>");
    return 1;
}
Instrumentation instrumentation = new Instrumentation(args[0]);

string id = instrumentation.Start("sleep");
Thread.Sleep(50);
instrumentation.Stop(id);

id = instrumentation.Start("sum", "adds the numbers 1 to 1000000");
long sum = 0;
for (int i = 1; i <= 1000000; i++) {
    sum += i;
}
instrumentation.Stop(id);

Console.WriteLine(instrumentation.DatabaseName);
return 0;
