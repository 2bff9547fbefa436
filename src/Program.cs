/*
 * Entry point: builds a UnityDriver from the arguments and returns its RunDriver result as the
 * exit code.
 */
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;
using AlreTro;
using Unity.Options;

namespace AlreTro
{
    public class Program
    {
        public static int Main(string[] args)
        {
            var driver = new UnityDriver(args);
            return driver.RunDriver();
        }
    }
}
