using System;
using System.IO;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Each test starts in a fresh world and reads what was logged to the console.
    public abstract class World
    {
        protected readonly StringWriter Log = new StringWriter();

        protected World()
        {
            Host.Reset();
            // Console output is process-wide, which is why parallel test runs are disabled.
            Console.SetOut(Log);
        }
    }
}
