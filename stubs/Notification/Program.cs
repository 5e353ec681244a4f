// Stand-in for the notification helper (WindowsMaster.Notification.exe) that the desktop program
// starts beside itself and restarts when it exits: it shows nothing and runs until it is ended.
using System;
using System.Threading;

Console.WriteLine($"WindowsMaster.Notification running, process {Environment.ProcessId}");
Thread.Sleep(Timeout.Infinite);
