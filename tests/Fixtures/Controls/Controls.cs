using System;
using System.ComponentModel;

namespace Fixtures
{
    [LicenseProvider(typeof(LicFileLicenseProvider))]
    public class Gauge { }

    [LicenseProvider(typeof(LicFileLicenseProvider))]
    public class Dial { }

    [LicenseProvider(typeof(LicFileLicenseProvider))]
    public abstract class Panel { }

    // Not licensed. Dependent puts it on one of its classes.
    public class MarkerAttribute : Attribute { }
}
