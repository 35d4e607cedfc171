/*
 * Tests the whole program as a separate process in an empty folder, where the licence check
 * refuses, and the order of work in TimerWithInitialWork.
 */
using Lorlatro.RealtimeWellLog.RulesAnalyzer;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Lorlatro.RealtimeWellLog.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StartRefusedByLicenceExitsWithZero()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            // Runs the assembly that holds TimerWithInitialWork through dotnet, with an empty
            // temporary folder as the working directory.
            ProcessStartInfo start = new("dotnet", typeof(TimerWithInitialWork).Assembly.Location)
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true
            };

            using Process process = Process.Start(start)!;
            // Reading all output before waiting keeps a full stdout pipe from blocking the child
            // process.
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(30000));

            Assert.Contains("授权失败", output);
            // A refused licence is expected to end the process normally, with code 0.
            Assert.Equal(0, process.ExitCode);
        }

        [Fact]
        public void TimerRunsInitialWorkFirstAndOnceThenRepeatWork()
        {
            ConcurrentQueue<string> works = new();
            // The 50 ms period gives at least three works well within the 5-second wait; leaving
            // the using block disposes the timer.
            using (TimerWithInitialWork timer = new(() => works.Enqueue("initial"), () => works.Enqueue("repeat"), TimeSpan.FromMilliseconds(50)))
            {
                Assert.True(SpinWait.SpinUntil(() => works.Count >= 3, 5000));
            }

            // The first entry must be the initial work and all later ones repeat work, so the
            // initial work ran once and first.
            Assert.Equal("initial", works.First());
            Assert.All(works.Skip(1), work => Assert.Equal("repeat", work));
        }
    }
}
