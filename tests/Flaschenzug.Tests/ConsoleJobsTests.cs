namespace Flaschenzug.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using Xunit;

    // The console program as its users run it, beside the Brick Daemon stand-in with its clock
    // twenty times faster: a full travel of 16000 steps takes 1.6 s.
    public class ConsoleJobsTests : IDisposable
    {
        readonly Process daemon;
        readonly Process program;
        // What the stand-in printed, a block for each change: the LCD, then LEDs and motor.
        readonly List<string> screens = new List<string>();
        /// <summary>
        /// Lines received since the last screen ended.
        /// </summary>
        readonly List<string> block = new List<string>();
        /// <summary>
        /// Index of the screen that WaitFor last matched; the next search starts there inclusively,
        /// so one screen can satisfy two waits in a row.
        /// </summary>
        int seen = 0;

        public ConsoleJobsTests()
        {
            daemon = Start("BrickDaemon.dll", "--speed 20");
            daemon.OutputDataReceived += (sender, e) =>
            {
                lock (screens)
                {
                    block.Add(e.Data);
                    if (e.Data == null || e.Data.StartsWith("backlight") || e.Data.StartsWith("Brick Daemon"))
                    {
                        screens.Add(string.Join("\n", block));
                        block.Clear();
                    }
                }
            };
            daemon.BeginOutputReadLine();
            // If startup fails, no instance exists for xUnit to dispose, so the processes are
            // killed here before rethrowing; program may still be null, hence the null checks in
            // Dispose.
            try
            {
                WaitFor("localhost:4223");
                program = Start("Flaschenzug_Console.dll", "");
                WaitFor("|In: IS State: SS    |", "|Step: 0             |");
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            program?.Kill();
            daemon.Kill();
            program?.WaitForExit();
            daemon.WaitForExit();
        }

        static Process Start(string dll, string arguments)
        {
            var info = new ProcessStartInfo("dotnet", dll + " " + arguments)
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            return Process.Start(info);
        }

        void Press(string uid, string button)
        {
            daemon.StandardInput.WriteLine("press " + uid + " " + button);
        }

        // Waits for a screen, printed since the last one found, that shows all the texts.
        void WaitFor(params string[] texts)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                lock (screens)
                {
                    int found = screens.FindIndex(seen, s => texts.All(s.Contains));
                    if (found >= 0)
                    {
                        seen = found;
                        return;
                    }
                    // Fails after 10 s of real time and shows the last screen printed.
                    Assert.True(watch.ElapsedMilliseconds < 10000, "Not shown: " + string.Join(", ", texts) + "\n" + screens.LastOrDefault());
                }
                Thread.Sleep(10);
            }
        }

        // A mistake the code checks for: the press changes nothing on the stack.
        void PressChangesNothing(string uid, string button)
        {
            int count;
            lock (screens)
            {
                count = screens.Count;
            }
            Press(uid, button);
            // Half a second of real time is ten seconds of stack time at speed 20, long enough for
            // any change to be printed.
            Thread.Sleep(500);
            lock (screens)
            {
                // No new screen may have been printed. screens needs at least one entry, which the
                // startup banner always gives.
                Assert.Equal(screens[count - 1], screens.Last());
                Assert.Equal(count, screens.Count);
            }
        }

        [Fact]
        public void StartsStopped()
        {
            Assert.Equal("Press enter to exit", program.StandardOutput.ReadLine());
            WaitFor("backlight on; LEDs vP1 off off, vRp on off; motor disabled at 0 (800 mA, 1/8 step, max 500 steps/s, ramping 1000/1000)");
        }

        [Fact]
        public void LowersToTheBottomShowsAndClearsThePathsThenEnterDisablesTheMotor()
        {
            Press("vP1", "R");
            // The right button of vP1 starts lowering, with the target shown as -16000.
            WaitFor("|In: IU  State: SB   |", "LEDs vP1 off on, vRp off off; motor enabled, driving backward to -16000");
            WaitFor("|In: IMAX State: SS  |", "|Step: -16000        |", "LEDs vP1 off off, vRp on off; motor enabled, stopped at -16000");
            PressChangesNothing("vP1", "R");

            daemon.StandardInput.WriteLine("distance 200");
            Thread.Sleep(100);
            Press("vRp", "R");
            WaitFor("|In: IL State: SS    |", "|Kraftweg: 125.7 cm  |", "|Lastweg : 8.9 cm    |", "vRp on on");
            Press("vRp", "R");
            // IK blanks the two path rows, so the last two LCD rows stand empty right before the
            // bottom border.
            WaitFor("|In: IK State: SS    |", "|                    |\n|                    |\n+", "vRp on off");

            // An empty line on the program's console ends it, and the motor must then show as
            // disabled.
            program.StandardInput.WriteLine();
            Assert.True(program.WaitForExit(5000));
            WaitFor("motor disabled at -16000");
        }

        [Fact]
        public void StopsWhileMovingAndRaisesToTheTop()
        {
            Press("vP1", "R");
            WaitFor("|Step: -");
            Press("vRp", "L");
            WaitFor("|In: IS State: SS    |", "motor enabled, stopped at ");
            string stopped;
            lock (screens)
            {
                // Takes the number after "stopped at ": from "motor enabled, stopped at -5230 (800
                // mA" it gives "-5230".
                stopped = screens[seen].Split("stopped at ")[1].Split(' ')[0];
            }
            Assert.NotEqual("-16000", stopped);
            // The trailing space keeps a longer number that begins with the same digits from
            // matching.
            WaitFor("|Step: " + stopped + " ");
            PressChangesNothing("vRp", "L");
            lock (screens)
            {
                Assert.Contains("stopped at " + stopped + " ", screens.Last());
            }

            Press("vP1", "L");
            WaitFor("|In: ID   State: SF  |", "LEDs vP1 on off, vRp off off; motor enabled, driving forward to 0");
            WaitFor("|In: IMIN State: SS  |", "|Step: 0             |", "motor enabled, stopped at 0");
            PressChangesNothing("vP1", "L");
        }
    }
}
