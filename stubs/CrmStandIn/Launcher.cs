// A stand-in for the CRM organization service: its launcher, which starts the tool against the
// data file named on the command line, or the sample organization beside it.
using System;
using System.IO;

namespace CrmStandIn
{
    static class Launcher
    {
        [STAThread]
        static void Main(string[] args)
        {
            string dataFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "organization.xml");
            PersonalViewManager.Program.Run(new StandInService(dataFile));
        }
    }
}
