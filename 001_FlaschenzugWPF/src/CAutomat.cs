/*
 * Decides the hoist's next state and output from an input and the current state, in the style of a
 * Mealy machine. functionF returns the next state and functionG returns the output for the same
 * input and state pair. Neither method stores anything, so the caller keeps the state and must
 * call functionG with the old state before replacing it with functionF's result. For every pair
 * the output matches the next state: OB goes with SB, OF with SF, and OS, OL or OK with SS.
 */
namespace Flaschenzug_WPF
{
    internal class CAutomat
    {
        // Enums -------------------------------
        public enum TypeState {SB, SF, SS}
        /// <summary>
        /// Only IU and ID can leave SS. IS, IMAX and IMIN bring SB or SF back to SS. IL and IK only
        /// choose an output while in SS.
        /// </summary>
        public enum TypeInput {IU, ID, IS, IMAX, IMIN, IL, IK}
        public enum TypeOutput {OB, OF, OS, OL, OK}

        // transition-function -----------------
        public TypeState functionF(TypeInput Input, TypeState State)
        {
            // SS is the fallback, so any state value outside the three cases returns SS.
            TypeState Newstate = TypeState.SS;
            switch(State)
            {
                case TypeState.SB:
                    // SB stays SB only on a repeated IU. Every other input, ID included, returns
                    // SS, so reversing direction needs a stop first.
                    switch(Input)
                    {
                        case TypeInput.IU:      Newstate=TypeState.SB;
                                                break;
                        case TypeInput.IS:      Newstate=TypeState.SS;
                                                break;
                        case TypeInput.IMAX:    Newstate=TypeState.SS;
                                                break;
                        default:                Newstate=TypeState.SS;
                                                break;
                    }
                    break;

                case TypeState.SF:
                    // SF mirrors SB: only ID keeps it, and anything else leads to SS.
                    switch(Input)
                    {
                        case TypeInput.ID:      Newstate=TypeState.SF;
                                                break;
                        case TypeInput.IS:      Newstate=TypeState.SS;
                                                break;
                        case TypeInput.IMIN:    Newstate=TypeState.SS;
                                                break;
                        default:                Newstate=TypeState.SS;
                                                break;
                    }
                    break;

                case TypeState.SS:
                    // SS is the only state that starts a drive. IL, IK and any unlisted input
                    // leave it in SS.
                    switch(Input)
                    {
                        case TypeInput.IU:      Newstate=TypeState.SB;
                                                break;
                        case TypeInput.ID:      Newstate=TypeState.SF;
                                                break;
                        case TypeInput.IL:      Newstate=TypeState.SS;
                                                break;
                        case TypeInput.IK:      Newstate=TypeState.SS;
                                                break;
                        default:                Newstate=TypeState.SS;
                                                break;
                    }
                    break;
            }
            return Newstate;
        }

        // output-function ---------------------
        public TypeOutput functionG(TypeInput Input, TypeState State)
        {
            // Defaulting to OS means an unmatched pair maps to the output that Auswerten turns
            // into stepper.Stop().
            TypeOutput Output = TypeOutput.OS;
            switch(State)
            {
                case TypeState.SB:
                    switch(Input)
                    {
                        case TypeInput.IU:      Output=TypeOutput.OB;
                                                break;
                        case TypeInput.IS:      Output=TypeOutput.OS;
                                                break;
                        case TypeInput.IMAX:    Output=TypeOutput.OS;
                                                break;
                        default:                Output=TypeOutput.OS;
                                                break;
                    }
                    break;

                case TypeState.SF:
                    switch(Input)
                    {
                        case TypeInput.ID:      Output=TypeOutput.OF;
                                                break;
                        case TypeInput.IS:      Output=TypeOutput.OS;
                                                break;
                        case TypeInput.IMIN:    Output=TypeOutput.OS;
                                                break;
                        default:                Output=TypeOutput.OS;
                                                break;
                    }
                    break;

                case TypeState.SS:
                    // IL and IK get their own outputs only from SS. In SB or SF they fall to OS:
                    // for example, IL in SB gives OS with next state SS.
                    switch(Input)
                    {
                        case TypeInput.IU:      Output=TypeOutput.OB;
                                                break;
                        case TypeInput.ID:      Output=TypeOutput.OF;
                                                break;
                        case TypeInput.IL:      Output=TypeOutput.OL;
                                                break;
                        case TypeInput.IK:      Output=TypeOutput.OK;
                                                break;
                        default:                Output=TypeOutput.OS;
                                                break;
                    }
                    break;
            }
            return Output;
        }
    }
}
