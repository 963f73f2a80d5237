using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PylonC.NET.Tests
{
    /// <summary>
    /// Base of the tests that need the runtime: initializes it before each test and terminates it
    /// after, so every test starts with freshly made cameras.
    /// </summary>
    public abstract class Runtime : IDisposable
    {
        protected Runtime()
        {
            Pylon.Initialize();
        }

        public void Dispose()
        {
            Pylon.Terminate();
        }
    }
}
