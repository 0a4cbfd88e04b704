// Stand-in for LANDALIO Licence.exe, the licence tool that is installed beside LANDALIO Tools and
// is not part of this program. Like every licence stand-in it always refuses: asked
// "--status <version> <date> <pack code>...", it answers each code it is given as holding no
// licence, one "code<TAB>none<TAB>note" line each, the form LANDALIO Update reads.
using System;

namespace CalteRen.Stubs
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3 || args[0] != "--status") return 2;
            for (int i = 3; i < args.Length; i++)
                Console.WriteLine(args[i] + "\tnone\tno licence for this pack (stand-in licence tool)");
            return 0;
        }
    }
}
