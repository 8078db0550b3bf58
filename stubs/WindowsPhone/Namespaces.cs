// Stand-in for phone namespaces that the project's files name in usings but take no type from.
// A namespace reaches other assemblies only through a type, so each holds one empty marker.
namespace System.Device.Location { internal class Marker { } }
namespace System.Windows.Resources { internal class Marker { } }
namespace System.Windows.Threading { internal class Marker { } }
namespace Microsoft.Phone.Shell { internal class Marker { } }
namespace Microsoft.Devices { internal class Marker { } }
namespace Microsoft.Devices.Sensors { internal class Marker { } }
