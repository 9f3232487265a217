// Stand-in for Brick Daemon with the Flaschenzug's brick stack (dual buttons vP1 and vRp, LCD 20x4,
// distance IR sensor, stepper motor), for use with the stand-in bindings in stubs/Tinkerforge. It
// listens on localhost:4223 and simulates the devices. On its console: "press UID L|R" presses a
// button, "distance MM" sets the distance; it prints the LCD and LEDs whenever they change.
// "--speed N" runs its clock N times faster (motor speed and callback periods alike).
namespace BrickDaemon
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    class Program
    {
        const int PORT = 4223;
        const int TICK = 10; // ms of real time
        const string UID_DISTANCE = "2bgw";
        const string UID_STEPPER = "62B3GR";

        static readonly object stack = new object();
        static readonly List<StreamWriter> clients = new List<StreamWriter>();
        static double speed = 1;

        // Dual buttons: LED states, 2 on and 3 off.
        static readonly Dictionary<string, int[]> leds = new Dictionary<string, int[]> { ["vP1"] = new[] { 3, 3 }, ["vRp"] = new[] { 3, 3 } };

        // LCD 20x4
        static readonly char[][] lcd = Enumerable.Range(0, 4).Select(_ => new string(' ', 20).ToCharArray()).ToArray();
        static bool backlight = false;

        // Distance IR, in mm
        static int distance = 100;
        static long distancePeriod = 0;
        static double distanceElapsed = 0;

        // Stepper
        static int motorCurrent, stepMode, maxVelocity, acceleration, deceleration;
        static long allDataPeriod = 0;
        static double allDataElapsed = 0;
        static bool enabled = false;
        static double position = 0;
        static int target = 0;
        static int direction = 0; // 1 forward, -1 backward, 0 stopped
        static bool toTarget = false; // driving to target, else free running until Stop

        static void Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "--speed")
            {
                speed = double.Parse(args[1], CultureInfo.InvariantCulture);
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, PORT);
            listener.Start();
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();
            new Thread(Clock) { IsBackground = true }.Start();
            Console.WriteLine("Brick Daemon stand-in on localhost:" + PORT + ", clock x" + speed);
            string commands = "Commands: press UID L|R (UIDs " + string.Join(", ", leds.Keys) + "), distance MM";
            Console.WriteLine(commands);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                lock (stack)
                {
                    if (words.Length == 3 && words[0] == "press" && leds.ContainsKey(words[1]) && (words[2] == "L" || words[2] == "R"))
                    {
                        int[] led = leds[words[1]];
                        Broadcast(words[1], "StateChanged", words[2] == "L" ? 0 : 1, words[2] == "R" ? 0 : 1, led[0], led[1]);
                        Broadcast(words[1], "StateChanged", 1, 1, led[0], led[1]);
                    }
                    else if (words.Length == 2 && words[0] == "distance" && int.TryParse(words[1], out int mm))
                    {
                        distance = mm;
                    }
                    else
                    {
                        Console.WriteLine(commands);
                    }
                }
            }
            // Without a console the stack keeps running.
            Thread.Sleep(Timeout.Infinite);
        }

        static void Accept(TcpListener listener)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            StreamReader reader = new StreamReader(client.GetStream());
            StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
            lock (stack)
            {
                clients.Add(writer);
            }
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lock (stack)
                    {
                        Handle(line, writer);
                    }
                }
            }
            catch (IOException)
            {
            }
            lock (stack)
            {
                clients.Remove(writer);
            }
            client.Close();
        }

        // A line is "UID Name args"; only WriteLine's last argument holds spaces.
        static void Handle(string line, StreamWriter writer)
        {
            string[] words = line.Split(' ', 5);
            string uid = words[0];
            int Arg(int i) => int.Parse(words[2 + i], CultureInfo.InvariantCulture);
            switch (words[1])
            {
                case "SetLEDState":
                    leds[uid] = new[] { Arg(0), Arg(1) };
                    break;
                case "ClearDisplay":
                    foreach (char[] chars in lcd)
                    {
                        Array.Fill(chars, ' ');
                    }
                    break;
                case "WriteLine":
                    string text = words.Length > 4 ? words[4] : "";
                    int row = Arg(0), column = Arg(1);
                    for (int i = 0; i < text.Length && column + i < 20; i++)
                    {
                        lcd[row][column + i] = text[i];
                    }
                    break;
                case "BacklightOn":
                    backlight = true;
                    break;
                case "GetDistance":
                    writer.WriteLine(uid + " GetDistance " + distance);
                    break;
                case "SetDistanceCallbackConfiguration":
                    // Only the period is kept, so a callback goes out every period. The
                    // value-has-to-change flag, option, min and max are ignored, while the
                    // Distance IR Bricklet 2.0 can hold its callback back by them.
                    distancePeriod = Arg(0);
                    break;
                case "SetMotorCurrent":
                    motorCurrent = Arg(0);
                    break;
                case "SetStepMode":
                    stepMode = Arg(0);
                    break;
                case "SetMaxVelocity":
                    maxVelocity = Arg(0);
                    break;
                case "SetSpeedRamping":
                    acceleration = Arg(0);
                    deceleration = Arg(1);
                    break;
                case "SetAllDataPeriod":
                    allDataPeriod = Arg(0);
                    break;
                case "Enable":
                    enabled = true;
                    break;
                case "Disable":
                    enabled = false;
                    direction = 0;
                    break;
                case "SetTargetPosition":
                    target = Arg(0);
                    toTarget = true;
                    direction = target >= position ? 1 : -1;
                    break;
                case "DriveForward":
                    toTarget = false;
                    direction = 1;
                    break;
                case "DriveBackward":
                    toTarget = false;
                    direction = -1;
                    break;
                case "Stop":
                    direction = 0;
                    break;
                case "GetCurrentPosition":
                    writer.WriteLine(uid + " GetCurrentPosition " + (int)position);
                    break;
            }
        }

        static void Broadcast(string uid, string name, params int[] values)
        {
            string line = uid + " " + name + " " + string.Join(" ", values);
            foreach (StreamWriter client in clients.ToList())
            {
                try
                {
                    client.WriteLine(line);
                }
                catch (IOException)
                {
                    clients.Remove(client);
                }
            }
        }

        static void Clock()
        {
            string shown = "";
            while (true)
            {
                Thread.Sleep(TICK);
                double dt = TICK * speed;
                lock (stack)
                {
                    if (enabled && direction != 0)
                    {
                        // Position moves at maxVelocity from the first tick to the last.
                        // Acceleration and deceleration are only kept for the printout, while the
                        // Stepper Brick ramps its speed up and down by them.
                        double next = position + direction * maxVelocity * dt / 1000;
                        if (toTarget && (next - target) * direction >= 0)
                        {
                            position = target;
                            direction = 0;
                            Broadcast(UID_STEPPER, "PositionReached", target);
                        }
                        else
                        {
                            position = next;
                        }
                    }
                    allDataElapsed += dt;
                    if (allDataPeriod > 0 && allDataElapsed >= allDataPeriod)
                    {
                        allDataElapsed = 0;
                        bool moving = enabled && direction != 0;
                        // Stack voltage, external voltage and current consumption are always sent
                        // as 0, while the Stepper Brick reports measured values.
                        Broadcast(UID_STEPPER, "AllData", moving ? maxVelocity : 0, (int)position, moving && toTarget ? target - (int)position : 0, 0, 0, 0);
                    }
                    distanceElapsed += dt;
                    if (distancePeriod > 0 && distanceElapsed >= distancePeriod)
                    {
                        distanceElapsed = 0;
                        Broadcast(UID_DISTANCE, "Distance", distance);
                    }

                    string screen = Screen();
                    if (screen != shown)
                    {
                        shown = screen;
                        Console.Write(screen);
                    }
                }
            }
        }

        static string Screen()
        {
            string border = "+" + new string('-', 20) + "+\n";
            string motor = !enabled ? "disabled at " + (int)position
                : direction == 0 ? "enabled, stopped at " + (int)position
                : "enabled, driving " + (direction > 0 ? "forward" : "backward") + (toTarget ? " to " + target : "");
            return border + string.Concat(lcd.Select(row => "|" + new string(row) + "|\n")) + border
                + "backlight " + (backlight ? "on" : "off")
                + "; LEDs " + string.Join(", ", leds.Select(b => b.Key + " " + string.Join(" ", b.Value.Select(l => l == 2 ? "on" : "off"))))
                + "; motor " + motor + " (" + motorCurrent + " mA, 1/" + stepMode + " step, max " + maxVelocity
                + " steps/s, ramping " + acceleration + "/" + deceleration + ")\n";
        }
    }
}
