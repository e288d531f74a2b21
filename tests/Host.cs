using System;
using System.IO;
using RoR2;
using StandIn;
using Xunit;

// The stand-in game is one process-wide world, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GALVARO.Plasma.Tests
{
    /// <summary>Boots the mod once through the host session, as the example does.</summary>
    static class Host
    {
        static string log;

        /// <summary>Boots on the first call; returns what the boot printed.</summary>
        internal static string Boot()
        {
            if (log != null) return log;
            var console = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try { Session.Boot(AppContext.BaseDirectory); }
            finally { System.Console.SetOut(console); }
            return log = output.ToString();
        }

        /// <summary>A run whose arrival is over, with Plasma in control.</summary>
        internal static CharacterBody Run(int loops = 0)
        {
            Boot();
            var body = Session.StartRun("HRPlasma", false, 0, loops);
            Session.Wait(7);
            return body;
        }
    }
}
