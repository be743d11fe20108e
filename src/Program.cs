/*
 * Entry point that hands a StatsGenerator instance to ServiceBase.Run.
 */
using System.ServiceProcess;

namespace lorbeLor
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new StatsGenerator());
        }
    }
}
