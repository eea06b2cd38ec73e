// Runs the backend stand-in (BackendStub.cs) on a free loopback port until the process is stopped.
using var stub = new SyvoTia.Stubs.BackendStub();
stub.Start();
Console.WriteLine(stub.BaseUri);
await Task.Delay(Timeout.Infinite);
