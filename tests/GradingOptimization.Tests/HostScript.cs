using System;
using System.IO;
using Autodesk.AutoCAD.EditorInput;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GradingOptimization.Tests
{
    /// <summary>Runs lines through the host example with the plug-in loaded once, as the CAD host joins it.</summary>
    public static class HostScript
    {
        private static readonly object s_gate = new object();
        private static bool s_loaded;
        private static int s_drawings;

        /// <summary>Opens a new drawing, runs the lines (prompts read the following lines) and returns what the editor wrote.</summary>
        public static string Run(params string[] lines)
        {
            lock (s_gate)
            {
                var output = new StringWriter();
                Editor.Output = output;
                if (!s_loaded)
                {
                    AcApp.DocumentManager.Add("Drawing0.dwg");
                    HostExample.Program.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GradingOptimization.dll"));
                    s_loaded = true;
                }
                HostExample.Program.Run("NEW Test" + ++s_drawings + ".dwg");
                return RunInDrawing(lines) + "";
            }
        }

        /// <summary>Runs the lines in the active drawing.</summary>
        public static string RunInDrawing(params string[] lines)
        {
            lock (s_gate)
            {
                var output = new StringWriter();
                Editor.Output = output;
                Editor.Input = new StringReader(string.Join("\n", lines) + "\n");
                string line;
                while ((line = HostExample.Program.NextLine()) != null)
                {
                    HostExample.Program.Run(line);
                }
                return output.ToString();
            }
        }
    }
}
