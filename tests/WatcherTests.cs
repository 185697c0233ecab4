/*
 * Tests that run the built program as a child process through dotnet, passing arguments,
 * collecting its standard output lines and stopping it through standard input, plus two tests that
 * call the MeldalixPerferences singleton directly in this process. Host owns one process and a
 * line list that the output-reading thread fills while test code polls it through WaitFor. Each
 * process test creates fresh temporary folders, waits for a ready line before touching them, and
 * then either waits for an expected event line or stops the program and checks every line it
 * wrote.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace FileEventWatcher.Tests
{
    public class WatcherTests
    {
        /// <summary>
        /// One bound shared by WaitFor polling and by WaitForExit, which converts it to 60000
        /// milliseconds.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

        // The built program, run as its host runs it: arguments in, lines out, a line on standard input to stop.
        private sealed class Host : IDisposable
        {
            public readonly Process Process;
            /// <summary>
            /// Written on the output-reading thread and read on the test thread, so every access
            /// takes this lock.
            /// </summary>
            private readonly List<string> lines = new List<string>();

            public Host(params string[] args)
            {
                // Standard input is redirected so tests can stop the program by writing a line or
                // closing it; standard output is redirected so BeginOutputReadLine can deliver
                // lines.
                ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
                info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FileEventWatcher.dll"));
                foreach (string arg in args)
                {
                    info.ArgumentList.Add(arg);
                }
                Process = new Process { StartInfo = info };
                // Subscribed before Start so no early line is lost; a null Data marks the end of
                // the stream and is skipped.
                Process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
                Process.Start();
                Process.BeginOutputReadLine();
            }

            public string[] Lines
            {
                // Returns a copy, so callers can enumerate it while new lines keep arriving.
                get { lock (lines) return lines.ToArray(); }
            }

            public void WaitFor(Func<string, bool> match)
            {
                Stopwatch watch = Stopwatch.StartNew();
                // Polls every 50 ms, so at most about 1200 checks before giving up with every line
                // seen so far in the failure message.
                while (watch.Elapsed < Timeout)
                {
                    if (Lines.Any(match))
                    {
                        return;
                    }
                    Thread.Sleep(50);
                }
                throw new Xunit.Sdk.XunitException("no such line in: " + string.Join(" | ", Lines));
            }

            public void WaitFor(string line)
            {
                WaitFor(l => l == line);
            }

            // Waits for the exit, and for every line written before it.
            public void WaitForExit()
            {
                // The timed wait bounds how long a hung program can block the test; the untimed
                // call after it also waits for the asynchronous output handler to finish.
                Assert.True(Process.WaitForExit((int)Timeout.TotalMilliseconds), "the program did not exit");
                Process.WaitForExit();
            }

            public void Dispose()
            {
                // A test that fails before stopping the program still ends it here.
                if (!Process.HasExited)
                {
                    Process.Kill();
                }
                Process.Dispose();
            }
        }

        private static string NewFolder()
        {
            // Each call yields a new, empty, uniquely named folder, so tests never share folders.
            return Directory.CreateTempSubdirectory("few-").FullName;
        }

        [Fact]
        public void Start_SkipsOtherArguments_AndWritesOneReadyLineOnceEveryFolderIsWatched()
        {
            // The first two arguments are not a files setting; the files value joins two folders
            // with the separator.
            using (Host host = new Host("-&-action=watch", "watch", "-&-files=" + NewFolder() + "-&-" + NewFolder()))
            {
                host.WaitFor(l => l.StartsWith("type=ready"));
                host.Process.StandardInput.Close();
                host.WaitForExit();
                // Comparing the whole array checks that exactly one line was written and that its
                // pid is the child's process id.
                Assert.Equal(new[] { "type=ready--watch--pid=" + host.Process.Id }, host.Lines);
            }
        }

        [Fact]
        public void Events_InEachFolderAndItsSubfolders_AreWrittenWithTheirFullPath()
        {
            string a = NewFolder(), b = NewFolder();
            using (Host host = new Host("-&-files=" + a + "-&-" + b))
            {
                host.WaitFor(l => l.StartsWith("type=ready"));
                string file = Path.Combine(a, "f.txt");
                File.Create(file).Dispose();
                host.WaitFor("type=Created--watch--path=" + file);
                File.AppendAllText(file, "more");
                host.WaitFor("type=Changed--watch--path=" + file);
                File.Delete(file);
                host.WaitFor("type=Deleted--watch--path=" + file);
                string folder = Path.Combine(b, "d");
                Directory.CreateDirectory(folder);
                // A directory created in the second folder is reported the same way as a file.
                host.WaitFor("type=Created--watch--path=" + folder);
            }
        }

        [Fact]
        public void Rename_InASubfolder_WritesTheOldFullPathAndTheNewName()
        {
            string a = NewFolder();
            Directory.CreateDirectory(Path.Combine(a, "sub"));
            File.WriteAllText(Path.Combine(a, "sub", "z.txt"), "z");
            using (Host host = new Host("-&-files=" + a))
            {
                host.WaitFor(l => l.StartsWith("type=ready"));
                File.Move(Path.Combine(a, "sub", "z.txt"), Path.Combine(a, "sub", "w.txt"));
                // The old path is expected in full, but the new one as a bare name.
                host.WaitFor("type=Renamed--watch--oldpath=" + Path.Combine(a, "sub", "z.txt") + "--watch--path=w.txt");
            }
        }

        [Fact]
        public void Failure_AMissingFolderWritesAnErrLineAndNoReady_AndNoFoldersWriteNothing()
        {
            // A path inside a fresh folder that is never created, so watching it must fail.
            string missing = Path.Combine(NewFolder(), "missing");
            using (Host host = new Host("-&-files=" + missing))
            {
                host.WaitFor(l => l.StartsWith("type=err--watch--msg=") && l.Contains(missing));
                host.Process.StandardInput.Close();
                host.WaitForExit();
                Assert.DoesNotContain(host.Lines, l => l.StartsWith("type=ready"));
            }
            // An empty files value must produce no output at all, not even an err line.
            using (Host host = new Host("-&-files="))
            {
                host.Process.StandardInput.Close();
                host.WaitForExit();
                Assert.Empty(host.Lines);
            }
        }

        [Fact]
        public void Stop_ALineOnStandardInputEndsTheProgramWithZero()
        {
            using (Host host = new Host("-&-files=" + NewFolder()))
            {
                host.WaitFor(l => l.StartsWith("type=ready"));
                // A single line on standard input is enough; closing it is not needed.
                host.Process.StandardInput.WriteLine();
                host.WaitForExit();
                Assert.Equal(0, host.Process.ExitCode);
            }
        }

        [Fact]
        public void SpiltStrings_CollectsTheLastPiece_AndKeepsEmptyPieces()
        {
            MeldalixPerferences perferences = MeldalixPerferences.GetInstance();
            Assert.Equal(new[] { "a", "b" }, perferences.SpiltStrings("a-&-b", "-&-"));
            // A trailing separator adds no empty piece, while a leading or doubled separator does.
            Assert.Equal(new[] { "a", "b" }, perferences.SpiltStrings("a-&-b-&-", "-&-"));
            Assert.Equal(new[] { "", "a" }, perferences.SpiltStrings("-&-a", "-&-"));
            Assert.Equal(new[] { "a", "", "b" }, perferences.SpiltStrings("a-&--&-b", "-&-"));
            Assert.Equal(new[] { "." }, perferences.SpiltStrings(".", "-&-"));
        }

        [Fact]
        public void ParseArgs_KeepsAllAfterTheFirstEquals_AndTheLastValueOfARepeatedKey()
        {
            string folder = NewFolder();
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            // Captures the err line in this process; the finally block restores the console even
            // if ParseArgs throws.
            Console.SetOut(output);
            try
            {
                // Neither path exists; the second value contains '=', so an err line naming "x=y"
                // shows that the text after the first '=' is kept whole and that the later value
                // replaced the earlier one.
                MeldalixPerferences.GetInstance().ParseArgs(new[] { "-&-files=" + folder + "/first", "-&-files=" + folder + "/x=y" });
            }
            finally
            {
                Console.SetOut(console);
            }
            string line = output.ToString();
            Assert.StartsWith("type=err--watch--msg=", line);
            // The expected path is followed by a closing quote, so this matches the full path, not
            // just a prefix.
            Assert.Contains(folder + "/x=y'", line);
            Assert.DoesNotContain(folder + "/first", line);
        }
    }
}
