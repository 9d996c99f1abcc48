/*
 * Checks the Lisp functions that list, dump and read the three items of the pads-and-zone drawing:
 * two pads and a zone.
 */
using System.Linq;
using Xunit;

namespace GradingOptimization.Tests
{
    public class LispInspectTests
    {
        [Fact]
        public void LispListsDumpsAndReadsGradingObjects()
        {
            string[] items = Pages.Items(HostScript.Run(Pages.PadsAndZone));
            string output = HostScript.RunInDrawing("SELECT 17 18", "(gf-selected-items)",
                "(gf-dump-item '" + items[0] + ")", "(gf-dump-item '" + items[2] + ")",
                "(gf-get-property '" + items[1] + " \"name\")", "(gf-get-property '" + items[2] + " \"smax\")",
                "(gf-get-property '" + items[2] + " \"breakline\")", "(gf-get-property '" + items[0] + " \"color\")",
                "(gf-get-property '(101 \"17\" -1) \"name\")", "(gf-dump-item '(101 \"17\" -1))").Replace("\r", "");
            Assert.Equal(3, items.Length);
            Assert.Contains("(gf-selected-items)\n(" + items[0] + " " + items[1] + ")\n", output);
            Assert.Contains("\nname: Building Pad - 1\n", output);
            Assert.Contains("\nzoneType: ", output);
            // The filter keeps only bare Lisp results: echoed commands and "key: value" dump lines
            // are dropped, and Skip(1) removes the selected-items list. (101 "17" -1) gives nil
            // twice because 17 is the entity's handle, not its property set's.
            Assert.Equal(new[] { "\"Building Pad - 2\"", "0.02", "T", "(255 255 255)", "nil", "nil" },
                output.Split('\n').Where(l => l.Length > 0 && !l.StartsWith("Command") && !l.Contains(": ")).Skip(1));
        }
    }
}
