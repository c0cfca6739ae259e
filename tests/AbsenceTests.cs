/*
 * Starts the example host as a separate dotnet process with no companion plug-ins, feeds it a
 * scripted session on standard input, and checks what it prints. Lines that begin with "[" are log
 * lines. Lines that begin with "camera" come from the dump commands and mark points in time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace PeakSpectatorMode.Tests
{
    // Runs the example in its own process: once a --companions test loaded the companions, they stay in this one.
    public class AbsenceTests : HostTest
    {
        [Fact]
        public void WithoutThePlugInsEachLayerLogsOnceAndDoesNothingElse()
        {
            // Both streams are redirected. Input carries the script, and output is read in one
            // piece once input is closed.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            // Example.dll is taken from the test output folder, and --config-dir points the host
            // at the base class's config directory, so each run gets its own config.
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "--config-dir", ConfigDir })
            {
                start.ArgumentList.Add(arg);
            }
            using Process example = Process.Start(start);
            // A dump follows the second and the third frame: the roster gives up on the third.
            example.StandardInput.Write("local Me 0 0 0\nplayer Ann 0 0 10\nframe x2\ndump none\nframe\ndump none\nframe x2\n"
                + "frame F3\nframe x5\nframe Escape\nframe x5\nquit\n");
            // Closing input ends the script, so the host reaches quit and the output stream ends.
            // Reading to the end before WaitForExit keeps a full output pipe from stalling the
            // child.
            example.StandardInput.Close();
            // Empty entries and surrounding whitespace, including any carriage return, are dropped
            // so that lines compare exactly.
            string[] lines = example.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            example.WaitForExit();

            const string debug = "[Debug  :PeakSpectatorMode] ", info = "[Info   :PeakSpectatorMode] ";
            string roster = info + "Summit Roster not detected; stopped per-frame probing for this compatibility layer (zero residual overhead).";
            // Comparing sequences checks order and count, so each layer logs exactly once and no
            // other bracketed line appears.
            Assert.Equal(new[]
            {
                debug + "GhostSpectator not detected; running in standalone mode (quiet fallback logging).",
                debug + "BetterPlayerDistance not detected; skipping BPD2 compatibility (quiet fallback logging).",
                info + "PeakSpectatorMode v1.2.2 loaded.",
                info + "No compatible PEAKTrails 1.1.3 detected; skipped trail compatibility.",
                info + "No compatible PeakStatsEx version detected (1.2.0 / 1.2.1); skipped stamina bar distance compatibility.",
                roster,
            }, lines.Where(l => l.StartsWith("[")));
            int[] dumps = Enumerable.Range(0, lines.Length).Where(i => lines[i].StartsWith("camera")).ToArray();
            // The range is inclusive of both dump indices. The roster line must fall after the
            // first dump and before the second, which is during the third frame.
            Assert.InRange(Array.IndexOf(lines, roster), dumps[0], dumps[1]);
        }
    }
}
