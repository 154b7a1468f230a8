// The UDP reader namespaces that PlayerSection imports; no reader of theirs is part of this build.
namespace Talredex.Telemetry.UdpReaders.Acc { }
namespace Talredex.Telemetry.UdpReaders.Pc2 { }
namespace Talredex.Telemetry.UdpReaders.SimHub { }
namespace Talredex.Telemetry.UdpReaders.Project1 { }
namespace Talredex.Telemetry.UdpReaders.RFactor2 { }
