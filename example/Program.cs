// Shows the library's calls: dotnet run --project example -- <apiKey> [crash]
using System;
using System.Collections.Generic;
using System.Threading;
using Xamarin;

// The API key is required. An optional second argument, "crash", ends the run with an unhandled
// exception.
if (args.Length < 1) {
    Console.WriteLine("usage: dotnet run --project example -- <apiKey> [crash]");
    return 1;
}

// The handler is subscribed before Initialize because Initialize is what raises the event. The
// handler waits until the journals left by earlier runs are sent and deleted.
Insights.HasPendingCrashReport += (sender, isStartupCrash) => {
    Console.WriteLine("pending crash report (startup crash: " + isStartupCrash + "), purging");
    Insights.PurgePendingCrashReports().Wait();
};

Insights.Initialize(args[0]);
Console.WriteLine("initialized");

Insights.Identify("user@example.com", new Dictionary<string, string> { { "Email", "user@example.com" }, { "Name", "Example User" } });
Console.WriteLine("identified");

Insights.Track("Example started", new Dictionary<string, string> { { "Screen", "Main" } });
Console.WriteLine("tracked");

// Disposing the handle calls Stop. Stop records roughly 250 ms of elapsed time in the handle's
// table and hands the table on.
using (var handle = Insights.TrackTime("Example work")) {
    handle.Start();
    Thread.Sleep(250);
}
Console.WriteLine("timed");

try {
    throw new InvalidOperationException("Example handled exception");
} catch (Exception e) {
    Insights.Report(e, new Dictionary<string, string> { { "Where", "Example" } });
}
Console.WriteLine("reported");

// Each returned task is waited on, so the step finishes before its line is printed.
Insights.Save().Wait();
Console.WriteLine("saved");

Insights.SendAllPendingData().Wait();
Console.WriteLine("sent");

// This exception is left uncaught, so it reaches the library through the AppDomain's
// UnhandledException event, which DotNetPlatformServices subscribes to.
if (args.Length > 1 && args[1] == "crash")
    throw new Exception("Example unhandled exception");
return 0;
