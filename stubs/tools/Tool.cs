// Stand-in for the programs the download sources serve: removal tools and installers, which this
// machine can't run. Built from this source by the tests (see README), never committed as a binary.
// A removal tool (built with -define:REMOVAL_TOOL) exits with 3, the count of threats it removed.
// An installer writes its arguments to a file named after itself plus ".ran", then exits with 0,
// or with 1 when its arguments hold /fail.
using System;
using System.IO;
using System.Reflection;

public static class Tool
{
    public static int Main(string[] args)
    {
#if REMOVAL_TOOL
        return 3;
#else
        File.WriteAllText(Assembly.GetEntryAssembly().Location + ".ran", string.Join(" ", args));
        return Array.IndexOf(args, "/fail") >= 0 ? 1 : 0;
#endif
    }
}
