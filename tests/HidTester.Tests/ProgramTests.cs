/*
 * Runs the program's entry point with command-line switches, then checks the HTML report it writes
 * and the exit code it sets. It also builds ReportData directly to check which verdict
 * ReportBuilder picks.
 */
using System;
using System.IO;
using HidTester;
using Xunit;

// one window at a time: the program and UpdateCheck's tests show forms
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HidTester.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void DemoWithReportWritesTheDemosResults()
        {
            // A unique name keeps runs from reading each other's reports.
            string path = Path.Combine(Path.GetTempPath(), "hidtester-demo-" + Guid.NewGuid() + ".html");
            try
            {
                // Main takes one string[] parameter, so the argument array is wrapped in an
                // object[].
                typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--demo", "--report", path } });

                string html = File.ReadAllText(path);
                Assert.Contains("2 chatter events", html);
                Assert.Contains("<td>F13</td>", html);
                Assert.Contains("<td>Brightness +</td>", html);
                Assert.Contains("Simulated mouse", html);
                Assert.Contains("Xbox Gamepad #1 (simulated)", html);
                Assert.Contains("Flight stick (simulated)", html);
                // With --demo the report also carries this error line for the mouse, along with
                // the simulated devices.
                Assert.Contains("Raw input for the mouse is not available (error 120).", html);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void AReportThatCannotBeWrittenEndsWithExitCodeOne()
        {
            // The GUID directory is never created, so writing out.html fails.
            string path = Path.Combine(Path.GetTempPath(), "hidtester-missing-" + Guid.NewGuid(), "out.html");
            try
            {
                typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--report", path } });
                Assert.Equal(1, Environment.ExitCode);
            }
            finally
            {
                // ExitCode is global to the process, so it is cleared to keep it from leaking into
                // later tests and into the test host's own exit.
                Environment.ExitCode = 0;
            }
        }

        [Fact]
        public void VerdictNamesChatterThenNothingTestedThenNoFaults()
        {
            var d = new ReportData { Started = DateTime.Now, Generated = DateTime.Now };
            // Empty data gets the nothing-tested verdict.
            Assert.Contains("Nothing was tested", ReportBuilder.Build(d));

            d.Keyboard.Handle(new KeyEvent(0x41, 0x1E, false, false, false, 0));
            // This call differs from the one above only in its fourth argument and time, and it is
            // enough to move the verdict to no faults.
            d.Keyboard.Handle(new KeyEvent(0x41, 0x1E, false, true, false, 50));
            Assert.Contains("No faults found", ReportBuilder.Build(d));

            d.Mouse.Handle(0, Native.RI_MOUSE_LEFT_BUTTON_DOWN, 0, 0, 0, 100);
            d.Mouse.Handle(0, Native.RI_MOUSE_LEFT_BUTTON_UP, 0, 0, 0, 150);
            // The press at 160 comes 10 ms after the release at 150, and one chatter event
            // outranks the no-faults verdict.
            d.Mouse.Handle(0, Native.RI_MOUSE_LEFT_BUTTON_DOWN, 0, 0, 0, 160);
            Assert.Contains("One chatter event", ReportBuilder.Build(d));
        }
    }
}
