// STAND-IN: the Lanterex hub is a server that commands cash desks and signs devices in; it is not
// part of this repository. This is a plain stand-in that answers the agent's requests on this
// machine (127.0.0.1, a free port) so the agent's code can run. Each area of the hub's API adds its
// routes in its own part of this partial class (HubStubServer.*.cs).
using Lanterex.Stubs;

namespace Lanterex.HubStub;

public sealed partial class HubStubServer : LoopbackServer
{
    public HubStubServer(int port = 0) : base(port)
    {
        MapEnrollment();
        MapDistributions();
    }

    // Each part of the class registers its routes: device enrollment (HubStubServer.Enrollment.cs),
    // install targets and distributions (HubStubServer.Distributions.cs).
    partial void MapEnrollment();
    partial void MapDistributions();
}
