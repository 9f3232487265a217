/*
 * Drives a stepper-motor pulley from two dual-button bricklets and shows its status, step count
 * and measured travel on a 20x4 LCD. A state machine (CAutomat) maps the current input and state
 * to an output (functionG) and a next state (functionF). Button, position-reached, all-data and
 * distance callbacks write the shared static fields input, positionS and hoehe, and the first two
 * call auswerten, which performs the output on the hardware. Main connects, registers the
 * callbacks, configures the motor and sensors, stores the starting distance and runs one
 * evaluation, then waits for Enter before shutting the motor down.
 */
namespace Flaschenzug_Console
{
    using System;
    using System.Threading;
    using Tinkerforge;

    /// <summary>
    /// Three states and seven inputs; both functions are pure lookups with no stored state, so
    /// Program keeps the current state itself.
    /// </summary>
    class CAutomat
    {
        /// <summary>
        /// Transitions: in SF, ID stays SF while IS and IMIN go to SS; in SB, IU stays SB while IS
        /// and IMAX go to SS; in SS, ID goes to SF, IU goes to SB, and IL and IK stay in SS. Every
        /// other pair ends in SS through the initial value, so for example IU while in SF yields
        /// SS.
        /// </summary>
        public TypeState functionF(TypeInput Input, TypeState State)
        {
            TypeState state = TypeState.SS;
            switch (State)
            {
                case TypeState.SF:
                    {
                        switch (Input)
                        {
                            case TypeInput.ID:
                                return TypeState.SF;

                            case TypeInput.IS:
                                return TypeState.SS;

                            case TypeInput.IMIN:
                                return TypeState.SS;
                        }
                        // Reached only for inputs not listed above, such as IMAX while in SF,
                        // which returns the SS default.
                        return state;
                    }
                case TypeState.SB:
                    {
                        switch (Input)
                        {
                            case TypeInput.IS:
                                return TypeState.SS;

                            case TypeInput.IU:
                                return TypeState.SB;

                            case TypeInput.IMAX:
                                return TypeState.SS;
                        }
                        return state;
                    }
                // IS, IMAX and IMIN are not listed here, so they leave state at SS.
                case TypeState.SS:
                    switch (Input)
                    {
                        case TypeInput.ID:
                            state = TypeState.SF;
                            break;

                        case TypeInput.IU:
                            state = TypeState.SB;
                            break;

                        case TypeInput.IL:
                        case TypeInput.IK:
                            state = TypeState.SS;
                            break;
                    }

                    break;
            }

            return state;
        }

        /// <summary>
        /// Uses the same input/state pairs as functionF, returning an output instead of a state. In
        /// SS, IL and IK produce OL and OK even though the state stays SS. Any unlisted pair
        /// returns OS.
        /// </summary>
        public TypeOutput functionG(TypeInput Input, TypeState State)
        {
            TypeOutput output = TypeOutput.OS;
            switch (State)
            {
                case TypeState.SF:
                    {
                        switch (Input)
                        {
                            case TypeInput.ID:
                                return TypeOutput.OF;

                            case TypeInput.IS:
                                return TypeOutput.OS;

                            case TypeInput.IMIN:
                                return TypeOutput.OS;
                        }
                        return output;
                    }
                case TypeState.SB:
                    {
                        switch (Input)
                        {
                            case TypeInput.IS:
                                return TypeOutput.OS;

                            case TypeInput.IU:
                                return TypeOutput.OB;

                            case TypeInput.IMAX:
                                return TypeOutput.OS;
                        }
                        return output;
                    }
                case TypeState.SS:
                    switch (Input)
                    {
                        case TypeInput.ID:
                            output = TypeOutput.OF;
                            break;

                        case TypeInput.IU:
                            output = TypeOutput.OB;
                            break;

                        case TypeInput.IL:
                            output = TypeOutput.OL;
                            break;

                        case TypeInput.IK:
                            output = TypeOutput.OK;
                            break;
                    }

                    break;
            }

            return output;
        }

        public enum TypeInput
        {
            IU,
            ID,
            IS,
            IMAX,
            IMIN,
            IL,
            IK
        }

        public enum TypeOutput
        {
            OB,
            OF,
            OS,
            OL,
            OK
        }

        public enum TypeState
        {
            SB,
            SF,
            SS
        }
    }

    class Program
    {
        /// <summary>
        /// Lower end of travel in steps. Lowering drives toward this value, raising drives back to
        /// 0, and the button guards keep positionS between them.
        /// </summary>
        static int MIN_STEPS = -16000;
        static string HOST = "localhost";
        static int PORT = 4223;
        static string UID_BUTTON_1 = "vP1";
        static string UID_BUTTON_2 = "vRp";
        static string UID_DISTANCE = "2bgw";
        static string UID_LCD = "BF9";
        static string UID_STEPPER = "62B3GR";
        static IPConnection ipcon = new IPConnection();
        static BrickletDualButton button1 = new BrickletDualButton(UID_BUTTON_1, ipcon);
        static BrickletDualButton button2 = new BrickletDualButton(UID_BUTTON_2, ipcon);
        static BrickletDistanceIRV2 distanceIR = new BrickletDistanceIRV2(UID_DISTANCE, ipcon);
        static BrickletLCD20x4 lcd = new BrickletLCD20x4(UID_LCD, ipcon);
        static BrickStepper stepper = new BrickStepper(UID_STEPPER, ipcon);

        static CAutomat automat = new CAutomat();

        /// <summary>
        /// Starting with IS in SS makes the first auswerten call in Main produce OS, which stops
        /// the stepper.
        /// </summary>
        static CAutomat.TypeInput input = CAutomat.TypeInput.IS;

        static CAutomat.TypeState state = CAutomat.TypeState.SS;

        static CAutomat.TypeOutput output = CAutomat.TypeOutput.OS;
        /// <summary>
        /// Chooses between IL and IK on the second button's right press. Raising or lowering resets
        /// it, so the next press after moving shows results.
        /// </summary>
        static bool loesung = false;

        /// <summary>
        /// Last position reported by AllDataCB. It is refreshed only once per second, so the button
        /// guards use that reported value.
        /// </summary>
        static int positionS = 0;
        /// <summary>
        /// Distance read once at startup. getSL measures travel relative to this baseline.
        /// </summary>
        static int hoehe0 = 0;
        /// <summary>
        /// Latest distance from DistanceCB.
        /// </summary>
        static int hoehe = 0;
        /// <summary>
        /// Computes the output from the state before the transition, then advances the state. It
        /// then sets the LEDs and LCD and drives, stops or reports according to the output.
        /// </summary>
        private static void auswerten()
        {
            lcd.ClearDisplay();
            button1.SetLEDState(3, 3);
            button2.SetLEDState(3, 3);
            output = automat.functionG(input, state);
            state = automat.functionF(input, state);

            switch (output)
            {
                case CAutomat.TypeOutput.OB:
                    lcd.WriteLine(0, 0, "In: IU  State: SB  ");
                    button1.SetLEDState(3, 2);
                    button2.SetLEDState(3, 3);
                    stepper.Enable();
                    // The targets MIN_STEPS and 0 are the exact positions PositionReachedCB checks
                    // to raise IMAX or IMIN. Each is set after the drive, which would replace it.
                    stepper.DriveBackward();
                    stepper.SetTargetPosition(MIN_STEPS);
                    break;

                case CAutomat.TypeOutput.OF:
                    lcd.WriteLine(0, 0, "In: ID   State: SF  ");
                    button1.SetLEDState(2, 3);
                    button2.SetLEDState(3, 3);
                    stepper.Enable();
                    // Drives toward position 0, where PositionReachedCB raises IMIN.
                    stepper.DriveForward();
                    stepper.SetTargetPosition(0);
                    break;

                case CAutomat.TypeOutput.OS:
                    button1.SetLEDState(3, 3);
                    button2.SetLEDState(2, 3);
                    lcd.WriteLine(0, 0, "In: IS State: SS");
                    // Overwrites row 0 so the display names the end-stop input that caused the
                    // stop.
                    if (input == CAutomat.TypeInput.IMIN)
                    {
                        lcd.WriteLine(0, 0, "In: IMIN State: SS");
                    }
                    if (input == CAutomat.TypeInput.IMAX)
                    {
                        lcd.WriteLine(0, 0, "In: IMAX State: SS");
                    }
                    stepper.Stop();
                    
                    break;

                case CAutomat.TypeOutput.OL:
                    button1.SetLEDState(3, 3);
                    button2.SetLEDState(2, 2);
                    lcd.WriteLine(0, 0, "In: IL State: SS");
                    // Rows 2 and 3 show the rope travel from the step count and the load travel
                    // from the distance sensor.
                    lcd.WriteLine(2, 0, "Kraftweg: " + getSK().ToString() + " cm");
                    lcd.WriteLine(3, 0, "Lastweg : " + getSL().ToString() + " cm");
                    break;

                case CAutomat.TypeOutput.OK:
                    button1.SetLEDState(3, 3);
                    button2.SetLEDState(2, 3);
                    lcd.WriteLine(0, 0, "In: IK State: SS");
                    // Blanks the result rows that OL filled.
                    lcd.WriteLine(2, 0, "                   ");
                    lcd.WriteLine(3, 0, "                   ");
                    break;

                default:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// Divides both raw readings by 10, passes each through the same quadratic calibration, and
        /// returns their difference rounded to one decimal. Example: hoehe0=100 gives 11.3671 and
        /// hoehe=200 gives 20.2511, so the difference 8.884 rounds to 8.9.
        /// </summary>
        static double getSL()
        {
            double hoe0 = (double)hoehe0/10;
            double hoea = (double)hoehe/10;
            hoe0 = (-0.0063 * (Math.Pow(hoe0, 2)) + (1.0774 * hoe0) + 1.2231);
            hoea = (-0.0063 * (Math.Pow(hoea, 2)) + (1.0774 * hoea) + 1.2231);
            return Math.Round((hoea - hoe0)*10) / 10;
        }

        static double getSK()
        {
            // Divides the step count by 1600, multiplies by 4π, takes the absolute value and
            // rounds to one decimal. Example: positionS=-16000 gives -10 × 4π ≈ -125.66, which is
            // shown as 125.7.
            return Math.Round(Math.Abs(((double)positionS / 1600) * Math.PI * 4)*10)/10;
        }

        //### Interrupts


        // Die Callback-Funktion für Button-Events.
        private static void StateChangedCB(BrickletDualButton sender, byte buttonL, byte buttonR, byte ledL, byte ledR)
        {
            //Button 1
            if (sender == button1)
            {
                // Raising is accepted only at rest and only if the last reported position is not
                // already at 0 or above.
                if (buttonL == BrickletDualButton.BUTTON_STATE_PRESSED)
                {
                    if (state == CAutomat.TypeState.SS && positionS < 0)
                    {
                        //Hole Flasche hoch
                        input = CAutomat.TypeInput.ID;
                        loesung = false;
                        auswerten();
                    }
                }
                // Lowering is accepted only at rest and while the last reported position is above
                // MIN_STEPS.
                if (buttonR == BrickletDualButton.BUTTON_STATE_PRESSED)
                {
                    if (state == CAutomat.TypeState.SS && positionS > MIN_STEPS)
                    {
                        //Senke die Flasche
                        input = CAutomat.TypeInput.IU;
                        loesung = false;
                        auswerten();
                    }
                }
            }

            //Button 2
            if (sender == button2)
            {
                if (buttonL == BrickletDualButton.BUTTON_STATE_PRESSED)
                {
                    // Stop applies only while moving, since IS in SS would change nothing but the
                    // display.
                    if (state != CAutomat.TypeState.SS)
                    {
                        //Stoppe die Flasche
                        input = CAutomat.TypeInput.IS;
                        auswerten();
                    }
                }
                if (buttonR == BrickletDualButton.BUTTON_STATE_PRESSED)
                {
                    if (state == CAutomat.TypeState.SS)
                    {
                        // Each press alternates between showing the results (IL) and clearing them
                        // (IK).
                        loesung = !loesung;
                        if (loesung)
                        {
                            input = CAutomat.TypeInput.IL;
                        }
                        else
                        {
                            input = CAutomat.TypeInput.IK;
                            loesung = false;
                        }
                        auswerten();
                    }
                }
            }
        }

        //Position erreicht
        private static void PositionReachedCB(BrickStepper sender, int position)
        {
            // Only exact matches with the two targets set in auswerten raise an end-stop input.
            // Any other reached position is ignored.
            if(position == MIN_STEPS)
            {
                input = CAutomat.TypeInput.IMAX;
                auswerten();
            }
            if(position == 0)
            {
                input = CAutomat.TypeInput.IMIN;
                auswerten();
            }
        }

        private static void AllDataCB(BrickStepper sender, int currentVelocity, int currentPosition, int remainingSteps, int stackVoltage, int externalVoltage, int currentConsumption)
        {
            // Feeds the button guards and getSK, and updates row 1 of the LCD. The trailing spaces
            // cover longer earlier values.
            positionS = currentPosition;
            lcd.WriteLine(1,0,"Step: "+positionS.ToString()+"   ");
        }
        
       

        private static void DistanceCB(BrickletDistanceIRV2 sender, int distance)
        {
            // Stored only. getSL reads it when OL is shown.
            hoehe = distance;
        }

        private static void Main()
        {
            // Must come before any device call, because every device object shares this
            // connection.
            ipcon.Connect(HOST, PORT); // Über TCP/IP mit dem Brick Daemon verbinden.

            // Die Konfigurationen für die Bricklets
            button1.StateChangedCallback += StateChangedCB;

            button2.StateChangedCallback += StateChangedCB;

            stepper.PositionReachedCallback += PositionReachedCB;

            stepper.AllDataCallback += AllDataCB;
            distanceIR.DistanceCallback += DistanceCB;

            // Motor-Aufruf-Einstellungen (800mA).

            stepper.SetMotorCurrent(800);

            // Eighth-step mode together with the 1600 divisor in getSK sets the distance per step.
            stepper.SetStepMode(BrickStepper.STEP_MODE_EIGHTH_STEP);
            stepper.SetMaxVelocity(500);

            stepper.SetSpeedRamping(1000, 1000);

            // Sets the AllDataCB period to 1000 ms, which is how often positionS is refreshed.
            stepper.SetAllDataPeriod(1000);
            // Sets the DistanceCB period to 100 ms.
            distanceIR.SetDistanceCallbackConfiguration(100, false, 'x', 0, 0);

            lcd.BacklightOn();
            lcd.ClearDisplay();

            // Pauses before reading the baseline hoehe0 that getSL compares against.
            Thread.Sleep(1000);

            hoehe0 = distanceIR.GetDistance();
            // Initial evaluation with IS in SS, giving OS: the stepper stops and the LCD shows the
            // idle state.
            auswerten();

            //### Programmausführung

            Console.WriteLine("Press enter to exit");
            // Blocks the main thread; all control happens in the callbacks until Enter is pressed.
            Console.ReadLine();

            stepper.SetSpeedRamping(1000, 1000); //Wenn der Motor am Anschlag ist, soll dieser stoppen, ohne über diesen zu überschreiten
            // Stops the motor, waits, then disables it before closing the connection.
            stepper.Stop();

            Thread.Sleep(500); //for safety

            stepper.Disable();
            ipcon.Disconnect();
        }
    }
}
