// Starts the device stand-in (DeviceStandIn.cs): dotnet run --project stubs/Device -- LINK CHECKCODE [FLASH_IMAGE]
using Babbel.Stubs;
using System;
using System.Runtime.InteropServices;
using System.Threading;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: DeviceStandIn LINK CHECKCODE [FLASH_IMAGE]");
    return 2;
}
var stop = new ManualResetEvent(false);
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stop.Set(); });
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Set(); });
using (var device = new DeviceStandIn(args[0], args[1], args.Length > 2 ? args[2] : null))
{
    device.Start();
    Console.WriteLine($"{args[1]} answering at {args[0]} (Ctrl+C or SIGTERM stops it)");
    stop.WaitOne();
}
return 0;
