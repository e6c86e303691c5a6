/*
 * Runs the built service as a Mono child process against the stub configuration, in a fresh
 * temporary working directory, and checks end to end that it stores records and stops. Tags are
 * polled through the operator console on the child's standard input and output. The test first
 * waits until AddPointer passes the header and format entry. It then checks status, the run flag
 * and the single data file, and finally sends message 102 and expects exit code 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace EgSDAT.Tests
{
    /// <summary>
    /// The built program under Mono on stubs/RTedge/EgSDAT.conf, driven by the stand-in's operator console.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void Program_stores_records_until_send_102_ends_it_with_code_0()
        {
            string srRoot = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs parent directories from the test binaries until the configuration file is
            // found. If it is never found, GetDirectoryName at the root gives null and
            // Path.Combine throws.
            while (!File.Exists(Path.Combine(srRoot, "stubs", "RTedge", "EgSDAT.conf")))
            {
                srRoot = Path.GetDirectoryName(srRoot.TrimEnd(Path.DirectorySeparatorChar));
            }
            string srDir = Path.Combine(Path.GetTempPath(), "EgSDAT.Program." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(srDir);
            ProcessStartInfo stInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EgSDAT.exe") + "\"")
            {
                WorkingDirectory = srDir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            stInfo.EnvironmentVariables["RTEDGE_CONFIG"] = Path.Combine(srRoot, "stubs", "RTedge", "EgSDAT.conf");
            using (Process process = Process.Start(stInfo))
            {
                // Standard error is drained and discarded asynchronously, so the child's log lines
                // cannot fill the pipe and block it.
                process.ErrorDataReceived += (sender, e) => { };
                process.BeginErrorReadLine();
                Func<string, string> fnRead = srTag =>
                {
                    process.StandardInput.WriteLine("read " + srTag);
                    // Each read writes one console command and takes the next output line,
                    // stripping the "tag = " prefix. This works only because the console answers
                    // every read with exactly one line.
                    return process.StandardOutput.ReadLine().Replace(srTag + " = ", "");
                };

                // a record follows the header (32) and the format entry (41); "unknown tag" until the service made it
                Stopwatch stopwatch = Stopwatch.StartNew();
                uint dwAddPointer;
                // While the tag does not exist yet, the answer is "unknown tag: ...", which fails
                // to parse, so the loop keeps polling.
                while (!uint.TryParse(fnRead("SERVICE.EgSDAT.AddPointer"), out dwAddPointer) || 32 + 41 >= dwAddPointer)
                {
                    Assert.True(stopwatch.ElapsedMilliseconds < 15000, "no record stored");
                    Thread.Sleep(100);
                }
                Assert.Equal("1", fnRead("SERVICE.EgSDAT.Status"));
                Assert.Equal("True", fnRead("SERVICE.EgSDAT.Run"));
                Assert.Single(Directory.GetFiles(Path.Combine(srDir, "store"), "*.SDT"));

                process.StandardInput.WriteLine("send 102");
                Assert.True(process.WaitForExit(15000), "still running");
                Assert.Equal(0, process.ExitCode);
            }
            Directory.Delete(srDir, true);
        }
    }
}
