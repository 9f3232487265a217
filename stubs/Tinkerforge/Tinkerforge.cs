// Stand-in for the Tinkerforge bindings, which no registry serves: only the members that the two
// Flaschenzug programs call. It speaks a plain line protocol of its own with the Brick Daemon
// stand-in in stubs/BrickDaemon, not the real bindings' protocol. Each line is "UID Name args":
// calls go out as such lines; a getter's answer comes back under its own name, every other line
// from the stack is a callback, raised on the connection's receive thread.
namespace Tinkerforge
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Threading;

    public class IPConnection
    {
        internal readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();
        readonly BlockingCollection<string> answers = new BlockingCollection<string>();
        readonly object getterLock = new object();
        TcpClient client;
        StreamWriter writer;

        public void Connect(string host, int port)
        {
            client = new TcpClient(host, port);
            writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
            StreamReader reader = new StreamReader(client.GetStream());
            new Thread(() => Receive(reader)) { IsBackground = true }.Start();
        }

        public void Disconnect()
        {
            client.Close();
        }

        void Receive(StreamReader reader)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] parts = line.Split(' ');
                    // Any line whose name starts with Get counts as the answer to the pending
                    // getter, matched only by arrival order, while the real bindings match answers
                    // to requests by sequence number.
                    if (parts[1].StartsWith("Get"))
                    {
                        answers.Add(parts[2]);
                    }
                    else
                    {
                        // Callbacks run here on the receive thread, so a slow handler holds up
                        // every later line, answers included. The real bindings hand callbacks to
                        // a callback thread of their own.
                        devices[parts[0]].Callback(parts[1], parts.Skip(2).Select(int.Parse).ToArray());
                    }
                }
            }
            catch (IOException)
            {
                // Disconnect closes the socket under the pending read.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        internal void Send(string uid, string name, object[] args)
        {
            string line = string.Join(" ", new object[] { uid, name }.Concat(args).Select(a => Convert.ToString(a, CultureInfo.InvariantCulture)));
            lock (writer)
            {
                writer.WriteLine(line);
            }
        }

        // Waits for the answer, so it must not be called from a callback.
        internal int Get(string uid, string name)
        {
            lock (getterLock)
            {
                Send(uid, name, new object[0]);
                // Take waits with no time limit, while the real bindings give up after the
                // connection's timeout and throw a TimeoutException.
                return int.Parse(answers.Take(), CultureInfo.InvariantCulture);
            }
        }
    }

    public abstract class Device
    {
        readonly string uid;
        readonly IPConnection ipcon;

        protected Device(string uid, IPConnection ipcon)
        {
            this.uid = uid;
            this.ipcon = ipcon;
            ipcon.devices[uid] = this;
        }

        protected void Send(string name, params object[] args)
        {
            ipcon.Send(uid, name, args);
        }

        protected int Get(string name)
        {
            return ipcon.Get(uid, name);
        }

        internal virtual void Callback(string name, int[] values)
        {
        }
    }

    public class BrickletDualButton : Device
    {
        public const byte BUTTON_STATE_PRESSED = 0;

        public delegate void StateChangedEventHandler(BrickletDualButton sender, byte buttonL, byte buttonR, byte ledL, byte ledR);

        public event StateChangedEventHandler StateChangedCallback;

        public BrickletDualButton(string uid, IPConnection ipcon) : base(uid, ipcon)
        {
        }

        public void SetLEDState(byte ledL, byte ledR)
        {
            Send("SetLEDState", ledL, ledR);
        }

        internal override void Callback(string name, int[] values)
        {
            StateChangedCallback?.Invoke(this, (byte)values[0], (byte)values[1], (byte)values[2], (byte)values[3]);
        }
    }

    public class BrickletLCD20x4 : Device
    {
        public BrickletLCD20x4(string uid, IPConnection ipcon) : base(uid, ipcon)
        {
        }

        public void ClearDisplay()
        {
            Send("ClearDisplay");
        }

        public void WriteLine(byte line, byte position, string text)
        {
            Send("WriteLine", line, position, text);
        }

        public void BacklightOn()
        {
            Send("BacklightOn");
        }
    }

    public class BrickletDistanceIRV2 : Device
    {
        public delegate void DistanceEventHandler(BrickletDistanceIRV2 sender, int distance);

        public event DistanceEventHandler DistanceCallback;

        public BrickletDistanceIRV2(string uid, IPConnection ipcon) : base(uid, ipcon)
        {
        }

        public int GetDistance()
        {
            return Get("GetDistance");
        }

        public void SetDistanceCallbackConfiguration(long period, bool valueHasToChange, char option, int min, int max)
        {
            Send("SetDistanceCallbackConfiguration", period, valueHasToChange, option, min, max);
        }

        internal override void Callback(string name, int[] values)
        {
            DistanceCallback?.Invoke(this, values[0]);
        }
    }

    public class BrickStepper : Device
    {
        public const byte STEP_MODE_EIGHTH_STEP = 8;

        public delegate void PositionReachedEventHandler(BrickStepper sender, int position);

        public delegate void AllDataEventHandler(BrickStepper sender, int currentVelocity, int currentPosition, int remainingSteps, int stackVoltage, int externalVoltage, int currentConsumption);

        public event PositionReachedEventHandler PositionReachedCallback;

        public event AllDataEventHandler AllDataCallback;

        public BrickStepper(string uid, IPConnection ipcon) : base(uid, ipcon)
        {
        }

        public void SetMotorCurrent(int current)
        {
            Send("SetMotorCurrent", current);
        }

        public void SetStepMode(byte mode)
        {
            Send("SetStepMode", mode);
        }

        public void SetMaxVelocity(int velocity)
        {
            Send("SetMaxVelocity", velocity);
        }

        public void SetSpeedRamping(int acceleration, int deceleration)
        {
            Send("SetSpeedRamping", acceleration, deceleration);
        }

        public void SetAllDataPeriod(long period)
        {
            Send("SetAllDataPeriod", period);
        }

        public void Enable()
        {
            Send("Enable");
        }

        public void Disable()
        {
            Send("Disable");
        }

        public void SetTargetPosition(int position)
        {
            Send("SetTargetPosition", position);
        }

        public void DriveForward()
        {
            Send("DriveForward");
        }

        public void DriveBackward()
        {
            Send("DriveBackward");
        }

        public void Stop()
        {
            Send("Stop");
        }

        public int GetCurrentPosition()
        {
            return Get("GetCurrentPosition");
        }

        internal override void Callback(string name, int[] values)
        {
            if (name == "PositionReached")
            {
                PositionReachedCallback?.Invoke(this, values[0]);
            }
            else
            {
                AllDataCallback?.Invoke(this, values[0], values[1], values[2], values[3], values[4], values[5]);
            }
        }
    }
}
