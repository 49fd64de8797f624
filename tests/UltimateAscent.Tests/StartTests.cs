/*
 * Runs the example program as a separate dotnet process at several ascents, once with the other
 * plug-ins, and checks the combined output for the load banner, no failure messages, and TFA
 * detection only when plug-ins are requested. Run requires exit code 0.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace UltimateAscent.Tests
{
    // The start itself (example/), run as its own process on the ascents and with the other plug-ins.
    public class StartTests
    {
        private static string Run(params string[] args)
        {
            string dll = Path.Combine(Path.GetDirectoryName(typeof(StartTests).Assembly.Location)!, "UltimateAscent.Example.dll");
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(dll);
            foreach (string arg in args) info.ArgumentList.Add(arg);
            using Process process = Process.Start(info)!;
            // The check reads stdout and stderr together as one log.
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        [Theory]
        [InlineData("0")]
        [InlineData("9")]
        [InlineData("17")]
        [InlineData("25")]
        [InlineData("25", "--with-plugins")]
        public void StartsWithEveryPatchAppliedAndNothingFailing(params string[] args)
        {
            // The arguments become the ascent, then "120", then any flags: for example, "25",
            // "--with-plugins" becomes 25 120 --with-plugins.
            string log = Run(args.Take(1).Concat(new[] { "120" }).Concat(args.Skip(1)).ToArray());
            Assert.Matches(@"Ultimate Ascent 1\.6\.8 loaded: ascents 9-25 added, \d+ patch classes applied\.", log);
            Assert.DoesNotContain(" failed.", log);
            Assert.DoesNotContain("could not be applied", log);
            Assert.DoesNotMatch(@"found \d+ times", log);
            Assert.DoesNotContain("failed and was switched off", log);
            Assert.DoesNotContain("Resetting ", log);
            // Both TFA lines must appear exactly when "--with-plugins" is passed.
            Assert.Equal(args.Contains("--with-plugins"), log.Contains("True Final Ascent detected."));
            Assert.Equal(args.Contains("--with-plugins"), log.Contains("True Final Ascent integration ready."));
        }
    }
}
