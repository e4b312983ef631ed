using System.ComponentModel;

namespace Fixtures
{
    [LicenseProvider(typeof(LicFileLicenseProvider))]
    public class Meter { }

    // Its attribute lives in Controls: scanned without Controls, this class fails.
    [Marker]
    public class Needle { }
}
