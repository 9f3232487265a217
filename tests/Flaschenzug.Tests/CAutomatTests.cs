/*
 * Checks the WPF and console CAutomat against one shared table. For every state row and every
 * input, the cell must equal functionG's result, a slash, and then functionF's result.
 */
namespace Flaschenzug.Tests
{
    using System;
    using Xunit;

    public class CAutomatTests
    {
        static readonly string[] Inputs = { "IU", "ID", "IS", "IMAX", "IMIN", "IL", "IK" };

        // For each state, functionG/functionF for the inputs above, in that order.
        static readonly string[] Table =
        {
            "SB OB/SB OS/SS OS/SS OS/SS OS/SS OS/SS OS/SS",
            "SF OS/SS OF/SF OS/SS OS/SS OS/SS OS/SS OS/SS",
            "SS OB/SB OF/SF OS/SS OS/SS OS/SS OL/SS OK/SS",
        };

        [Fact]
        public void BothAutomatsFollowTheTable()
        {
            var wpf = new Flaschenzug_WPF.CAutomat();
            var console = new Flaschenzug_Console.CAutomat();
            foreach (string row in Table)
            {
                // cells[0] is the state and cells[i + 1] is the cell for Inputs[i]; in the first
                // row, state SB with input ID expects "OS/SS".
                string[] cells = row.Split(' ');
                for (int i = 0; i < Inputs.Length; i++)
                {
                    // Enum.Parse works by name and throws unless both CAutomat enums hold every
                    // state and input that the table names.
                    var wpfInput = Enum.Parse<Flaschenzug_WPF.CAutomat.TypeInput>(Inputs[i]);
                    var wpfState = Enum.Parse<Flaschenzug_WPF.CAutomat.TypeState>(cells[0]);
                    var consoleInput = Enum.Parse<Flaschenzug_Console.CAutomat.TypeInput>(Inputs[i]);
                    var consoleState = Enum.Parse<Flaschenzug_Console.CAutomat.TypeState>(cells[0]);
                    string pair = cells[0] + " " + Inputs[i];
                    // Both sides are prefixed with the state and input, so a failing assert names
                    // the pair that differs.
                    Assert.Equal(pair + " " + cells[i + 1], pair + " " + wpf.functionG(wpfInput, wpfState) + "/" + wpf.functionF(wpfInput, wpfState));
                    Assert.Equal(pair + " " + cells[i + 1], pair + " " + console.functionG(consoleInput, consoleState) + "/" + console.functionF(consoleInput, consoleState));
                }
            }
        }
    }
}
