using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Camera.Tests
{
    public unsafe class SmokeTests
    {
        [Fact]
        public void Alloc()
        {
            var p = Module1.@new(100);
            Assert.True((long)p > 0 && (long)p < 0x80000000L);
            Module1.delete(p);
            Assert.NotEqual(0u, Module1.GetTickCount());
        }
    }
}
