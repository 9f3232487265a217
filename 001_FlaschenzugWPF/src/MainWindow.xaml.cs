/*
 * Drives a stepper-motor hoist from two dual-button bricklets and shows travel results on a 20x4
 * LCD and in the window. The button and position-reached callbacks set the shared static input and
 * call Auswerten. Auswerten asks CAutomat for the output and next state, then sets the stepper,
 * LEDs, LCD and images to match. The data and distance callbacks only refresh the position and
 * height that the button guards and the result formulas read. Callbacks run off the UI thread, so
 * window controls are changed through UpdateTextBox and UpdateImage, which hand the work to the
 * Dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Tinkerforge;

// ##############################################################

namespace Flaschenzug_WPF;

public partial class MainWindow : Window
{
    /// <summary>
    /// Lower end of travel. Downward drives target this step count, the first bricklet's right
    /// button is refused once currentP reaches it, and PositionReachedCB turns it into IMAX. Upward
    /// drives end at position 0.
    /// </summary>
    private const int    MIN_STEPS = -16000;
    /// <summary>
    /// Endpoint for the IPConnection that the constructor opens before any device call.
    /// </summary>
    private const string HOST      = "localhost";
    private const int    PORT      = 4223;
    private const string UID_DUAL_BUTTON_1 = "vP1";
    private const string UID_DUAL_BUTTON_2 = "vRp";
    private const string UID_LCD           = "BF9";    // LCD 20x4 Bricklet
    private const string UID_DISTANCE_IR   = "2bgw";   // Distance IR Bricklet 2.0
    private const string UID_STEPPER       = "62B3GR"; // Stepper Brick 2.0

    // ## Objekt anlegen ##########################################

    static readonly IPConnection ipcon     = new IPConnection();
    /// <summary>
    /// Every device object shares the one ipcon, so each device call depends on the Connect made in
    /// the constructor.
    /// </summary>
    static readonly BrickletDualButton dualButton1  = new BrickletDualButton(UID_DUAL_BUTTON_1, ipcon);
    static readonly BrickletDualButton dualButton2  = new BrickletDualButton(UID_DUAL_BUTTON_2, ipcon);
    static readonly BrickletLCD20x4    lcd          = new BrickletLCD20x4(UID_LCD, ipcon);
    static readonly BrickletDistanceIRV2 distanceIR = new BrickletDistanceIRV2(UID_DISTANCE_IR, ipcon);
    static readonly BrickStepper         stepper    = new BrickStepper(UID_STEPPER, ipcon);
    static readonly CAutomat automat = new CAutomat();

    // ##########################################################

    static CAutomat.TypeInput  input  = CAutomat.TypeInput.IMIN;
    /// <summary>
    /// Automaton state shared by every callback. It starts in SS, and the button guards read it to
    /// decide whether a press may start or stop a drive.
    /// </summary>
    static CAutomat.TypeState  state  = CAutomat.TypeState.SS;
    static CAutomat.TypeOutput output = CAutomat.TypeOutput.OS;
    /// <summary>
    /// Toggled by the second bricklet's right button to alternate between IL and IK. Starting a
    /// drive resets it, so the next results press shows IL again.
    /// </summary>
    static bool loesung = false;

    static int currentP = 0;   // current Position (in steps)
    /// <summary>
    /// Assigned only once, in the constructor, so GetSL always measures from the starting height.
    /// </summary>
    static int hoehe0 = 0;     // height of Position 0 (in mm)
    static int hoehe = 0;      // height of Position currentP (in mm)

    static double GetSL()   // SL = (hoehe - hoehe0)   ------   in cm
    {
        // Both heights go from mm to cm and through the same quadratic correction before
        // subtracting. For example, hoehe0 = 100 and hoehe = 200 give 11.3671 and 20.2511, a
        // difference of 8.884, which rounds to 8.9.
        double h0 = (double)hoehe0 / 10;
        double h = (double)hoehe / 10;
        h0 = -0.0063 * Math.Pow(h0, 2) + 1.0774 * h0 + 1.2231;
        h = -0.0063 * Math.Pow(h, 2) + 1.0774 * h + 1.2231;
        return Math.Round((h-h0)*10)/10;
    }

    static double GetSK()   // SK = (currentP/1600 * π * 4)   ------   in cm
    {
        // Abs makes the result positive for the negative positions of downward travel. Multiplying
        // by 10, rounding and dividing keeps one decimal: currentP = -16000 gives 10 * 4π =
        // 125.66, shown as 125.7.
        return Math.Round(Math.Abs((double)currentP/1600 * Math.PI * 4 * 10))/10;
    }

    // ## Methoden ################################################

    public void Auswerten()
    {
        lcd.ClearDisplay();
        UpdateTextBox(textBoxLCD0, "                    ");
        UpdateTextBox(textBoxLCD1, "                    ");
        UpdateTextBox(textBoxLCD2, "                    ");
        UpdateTextBox(textBoxLCD3, "                    ");

        // The output is read against the old state before the state is replaced. Swapping these
        // lines would change results: ID in SB gives OS, but ID read against the new state SS
        // would give OF and start an upward drive.
        output = automat.functionG(input, state);
        state  = automat.functionF(input, state);
            
        switch (output)
        {
            case CAutomat.TypeOutput.OB:    // rechtsdrehung (nach unten)
                lcd.WriteLine(0, 0, "In: IU  State: SB   ");
                UpdateTextBox(textBoxLCD0, "In: IU  State: SB   ");

                dualButton1.SetLEDState(3, 2);
                dualButton2.SetLEDState(3, 3);
                
                UpdateImage(imageUpAktiv, true);
                UpdateImage(imageDownAktiv, false);
                UpdateImage(imageStopAktiv, false);
                UpdateImage(imageBerechnungAktiv, false);

                // The drive target matches the position that PositionReachedCB turns into IMAX. It
                // is set after the drive, which would replace it.
                stepper.DriveBackward();
                stepper.SetTargetPosition(MIN_STEPS);
                break;

            case CAutomat.TypeOutput.OF:    // linksdrehung (nach oben)
                lcd.WriteLine(0, 0, "In: ID   State: SF  ");
                UpdateTextBox(textBoxLCD0, "In: ID   State: SF  ");

                UpdateImage(imageUpAktiv, false);
                UpdateImage(imageDownAktiv, true);
                UpdateImage(imageStopAktiv, false);
                UpdateImage(imageBerechnungAktiv, false);

                dualButton1.SetLEDState(2, 3);
                dualButton2.SetLEDState(3, 3);

                // Upward travel ends at position 0, which PositionReachedCB reports as IMIN.
                stepper.DriveForward();
                stepper.SetTargetPosition(0);
                break;

            case CAutomat.TypeOutput.OS:    // stehenbleiben
                lcd.WriteLine(0, 0, "In: IS State: SS");
                UpdateTextBox(textBoxLCD0, "In: IS State: SS");

                UpdateImage(imageUpAktiv, false);
                UpdateImage(imageDownAktiv, false);
                UpdateImage(imageStopAktiv, true);
                UpdateImage(imageBerechnungAktiv, false);

                dualButton1.SetLEDState(3, 3);
                dualButton2.SetLEDState(2, 3);

                if(input == CAutomat.TypeInput.IMIN)
                {
                    lcd.WriteLine(0, 0, "In: IMIN State: SS");
                    UpdateTextBox(textBoxLCD0, "In: IMIN State: SS");
                }

                if(input == CAutomat.TypeInput.IMAX)
                {
                    lcd.WriteLine(0, 0, "In: IMAX State: SS");
                    UpdateTextBox(textBoxLCD0, "In: IMAX State: SS");
                }

                // This case also covers the constructor's first call, where input IMIN in state SS
                // gives OS.
                stepper.Stop();

                break;

            case CAutomat.TypeOutput.OL:    // Brickletausgabe = Lösung
                lcd.WriteLine(0, 0, "In: IL State: SS");
                // The results use currentP and hoehe as last reported by AllDataCB and DistanceCB,
                // so they reflect the latest periodic readings rather than a fresh measurement.
                lcd.WriteLine(2, 0, "Kraftweg: " + GetSK() + " cm");
                lcd.WriteLine(3, 0, "Lastweg : " + GetSL() + " cm");
                UpdateTextBox(textBoxLCD0, "In: IL State: SS");
                UpdateTextBox(textBoxLCD2, "Kraftweg: " + GetSK() + " cm");
                UpdateTextBox(textBoxLCD3, "Lastweg : " + GetSL() + " cm");

                UpdateImage(imageUpAktiv, false);
                UpdateImage(imageDownAktiv, false);
                UpdateImage(imageStopAktiv, true);
                UpdateImage(imageBerechnungAktiv, true);

                dualButton1.SetLEDState(3, 3);
                dualButton2.SetLEDState(2, 2);

                break;

            case CAutomat.TypeOutput.OK:    // Brickletausgabe = keine Lösung
                lcd.WriteLine(0, 0, "In: IK State: SS");
                UpdateTextBox(textBoxLCD0, "In: IK State: SS");

                UpdateImage(imageUpAktiv, false);
                UpdateImage(imageDownAktiv, false);
                UpdateImage(imageStopAktiv,true);
                UpdateImage(imageBerechnungAktiv, false);

                dualButton1.SetLEDState(3, 3);
                dualButton2.SetLEDState(2, 3);

                break;
        }
    }

    // ## Callback ################################################

    void StateChanged1CB(BrickletDualButton sender, byte buttonL, byte buttonR, byte ledL, byte ledR)
    {
        // Each change reports both buttons, so a held button's branch runs again when the other
        // changes.
        if (buttonL == BrickletDualButton.BUTTON_STATE_PRESSED)
        {
            UpdateTextBox(textBoxButton1L, "byte buttonL: " + buttonL);
            // An upward drive is allowed only when stopped and below position 0, so a press at the
            // top does nothing beyond the text box.
            if (state == CAutomat.TypeState.SS && currentP < 0)
            {
                input = CAutomat.TypeInput.ID;
                loesung = false;
                Auswerten();
            }
        }
        else if (buttonL == 1)
        {
            UpdateTextBox(textBoxButton1L, "byte buttonL: " + buttonL);
        }

        if (buttonR == BrickletDualButton.BUTTON_STATE_PRESSED)
        {
            UpdateTextBox(textBoxButton1R, "byte buttonR: " + buttonR);
            // A downward drive is allowed only when stopped and above MIN_STEPS, so a press at the
            // bottom end does nothing beyond the text box.
            if (state == CAutomat.TypeState.SS && currentP > MIN_STEPS)
            {
                input = CAutomat.TypeInput.IU;
                loesung = false;
                Auswerten();
            }
        }
        else if (buttonR == 1)
        {
            UpdateTextBox(textBoxButton1R, "byte buttonR: " + buttonR);
        }
    }

    void StateChanged2CB(BrickletDualButton sender, byte buttonL, byte buttonR, byte ledL, byte ledR)
    {
        if (buttonL == BrickletDualButton.BUTTON_STATE_PRESSED)
        {
            UpdateTextBox(textBoxButton2L, "byte buttonL: " + buttonL);
            // IS is sent only while moving. In SS the press changes nothing but the text box.
            if (state != CAutomat.TypeState.SS)
            {
                input = CAutomat.TypeInput.IS;
                Auswerten();
            }
        }
        else if (buttonL == 1)
        {
            UpdateTextBox(textBoxButton2L, "byte buttonL: " + buttonL);
        }

        if (buttonR == BrickletDualButton.BUTTON_STATE_PRESSED)
        {
            UpdateTextBox(textBoxButton2R, "byte buttonR: " + buttonR);
            if (state == CAutomat.TypeState.SS)
            {
                // Presses in SS alternate between IL and IK: the first shows the travel results
                // and the next clears them.
                loesung = !loesung;
                if (loesung)
                    input = CAutomat.TypeInput.IL;
                else
                {
                    input = CAutomat.TypeInput.IK;
                    loesung = false;
                }
                Auswerten();
            }
        }
        else if (buttonR == 1)
        {
            UpdateTextBox(textBoxButton2R, "byte buttonR: " + buttonR);
        }
    }

    void PositionReachedCB(BrickStepper sender, int position)
    {
        UpdateTextBox(textBoxStepperReachedP, "int Position: " + position);

        UpdateImage(imageUpAktiv, false);
        UpdateImage(imageDownAktiv, false);
        UpdateImage(imageStopAktiv, true);
        UpdateImage(imageBerechnungAktiv, false);
       
        dualButton1.SetLEDState(3, 3);
        dualButton2.SetLEDState(2, 3);

        // Only the two end positions feed the automaton, and reaching any other position only
        // resets the images and LEDs. From SB or SF, both IMAX and IMIN give OS and state SS.
        if (position == MIN_STEPS)
        {
            input = CAutomat.TypeInput.IMAX;
            Auswerten();
        }

        if (position == 0)
        {
            input = CAutomat.TypeInput.IMIN;
            Auswerten();
        }
    }
    
    void AllDataCB(BrickStepper sender, int currentVelocity, int currentPosition, int remainingSteps, int stackVoltage, int externalVoltage, int currentConsumption)
    {
        // Keeps the position that the button guards, GetSK and the OL display read. It arrives at
        // the period set by SetAllDataPeriod in the constructor.
        currentP = currentPosition;

        lcd.WriteLine(1, 0, "STEP: " + currentP + "   ");
        UpdateTextBox(textBoxLCD1, "STEP: " + currentP);

        UpdateTextBox(textBoxStepperCurrentP, "int currentPosition: " + currentP);
    }

    void DistanceCB(BrickletDistanceIRV2 sender, int distance)
    {
        // Only the latest reading is kept, and GetSL compares it with hoehe0.
        hoehe = distance;
        UpdateTextBox(textBoxDistance, "int distance: " + distance);
    }

    // ## GUI -> UpdateImage ######################################

    private async void UpdateImage(Image image, bool aktiv)
    {
        // When called off the UI thread, the method re-queues itself on the Dispatcher, where
        // CheckAccess passes and the else branch sets the visibility. Hidden keeps the image's
        // layout space, unlike Collapsed.
        if (!Dispatcher.CheckAccess())
        {
            await Dispatcher.InvokeAsync(() => UpdateImage(image, aktiv));
        }
        else
        {
            if(aktiv)
            {
                image.Visibility = Visibility.Visible;
            }
            else
            {
                image.Visibility = Visibility.Hidden;
            }
        }
    }

    // ## GUI -> UpdateTextBox ####################################

    private async void UpdateTextBox(TextBox textBox, string textCB)
    {
        // Uses the same Dispatcher hand-off as UpdateImage. The caller does not await it, so the
        // text may appear after the rest of the calling callback has run.
        if (!Dispatcher.CheckAccess())
        {
            await Dispatcher.InvokeAsync(() => UpdateTextBox(textBox, textCB));
        }
        else
        {
            textBox.Text = textCB;
        }
    }

    // ## Construktor #############################################

    public MainWindow()
    {
        InitializeComponent();

        // Must come before every device call below, since all device objects use this connection.
        ipcon.Connect(HOST, PORT);

        dualButton1.SetLEDState(3, 3);
        dualButton2.SetLEDState(2, 3);

        stepper.SetMotorCurrent(800);
        stepper.SetStepMode(BrickStepper.STEP_MODE_EIGHTH_STEP);
        stepper.SetMaxVelocity(500);
        stepper.SetSpeedRamping(1000, 1000);
        stepper.SetAllDataPeriod(1000);
        stepper.Enable();

        distanceIR.SetDistanceCallbackConfiguration(1000, false, 'x', 0, 0);

        dualButton1.StateChangedCallback += StateChanged1CB;
        dualButton2.StateChangedCallback += StateChanged2CB;
        stepper.PositionReachedCallback  += PositionReachedCB;
        stepper.AllDataCallback          += AllDataCB;
        distanceIR.DistanceCallback      += DistanceCB;

        imageUpAktiv.Visibility = Visibility.Hidden;
        imageDownAktiv.Visibility = Visibility.Hidden;
        imageStopAktiv.Visibility = Visibility.Visible;
        imageBerechnungAktiv.Visibility = Visibility.Hidden;

        textBoxButton1L.Text = "byte buttonL: 1";
        textBoxButton1R.Text = "byte buttonR: 1";
        textBoxButton2L.Text = "byte buttonL: 1";
        textBoxButton2R.Text = "byte buttonR: 1";
        textBoxStepperReachedP.Text = "int position: 0";
        // These are direct device reads made on the UI thread, so the text boxes are set without
        // the Dispatcher helpers.
        textBoxStepperCurrentP.Text = "int currentPosition: " + stepper.GetCurrentPosition();
        textBoxDistance.Text = "int distance: " + distanceIR.GetDistance();

        lcd.BacklightOn();
        // The distance at start-up becomes the zero height for GetSL.
        hoehe0 = distanceIR.GetDistance();
        Auswerten();
        
        lcd.WriteLine(0, 0, "In:      State: SS  ");
        textBoxLCD0.Text = "In:      State: SS  ";

    }
}
