using Velopack;

// Velopack's hooks must run first; vpk refuses to pack an app that does not call them.
VelopackApp.Build().Run();
Console.WriteLine("SampleApp");
