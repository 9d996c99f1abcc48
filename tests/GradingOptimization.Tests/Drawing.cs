using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.Brirono;
using Autodesk.Civil.Brirono.Data;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GradingOptimization.Tests
{
    /// <summary>Reads and writes the active drawing's grading data, and plays the host's load and message boxes (jobs 1-9).</summary>
    public static class Drawing
    {
        public static Document Doc => AcApp.DocumentManager.MdiActiveDocument;

        public static ObjectId Id(string handle) => Doc.Database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);

        public static object Prop(string handle, ToolType type, string name)
        {
            using (Transaction t = Doc.Database.TransactionManager.StartTransaction())
                return GfElementProperties.Get(t, type, t.GetObject(Id(handle), OpenMode.ForRead), name);
        }

        /// <summary>The handle of the entity's grading property set of that type, as the palettes and Lisp name it.</summary>
        public static string PsetHandle(string handle, ToolType type)
        {
            using (Transaction t = Doc.Database.TransactionManager.StartTransaction())
                return GfElementPropertySetDef.GetElementPropertySetId(t.GetObject(Id(handle), OpenMode.ForRead), t, type).Handle.ToString();
        }

        /// <summary>Runs the action in a transaction on the active drawing and commits it.</summary>
        public static void Write(Action<Database, Transaction> action)
        {
            using (Transaction t = Doc.Database.TransactionManager.StartTransaction())
            {
                action(Doc.Database, t);
                t.Commit();
            }
        }

        public static string Version()
        {
            using (Transaction t = Doc.Database.TransactionManager.StartTransaction())
                return GfModelData.GetModelVersion(Doc.Database, t).ToString();
        }

        /// <summary>Quits the host and starts it again with the active drawing open: the plug-in is loaded anew.</summary>
        public static string Reload()
        {
            string output = HostScript.RunInDrawing("QUIT");
            var writer = new StringWriter();
            Autodesk.AutoCAD.EditorInput.Editor.Output = writer;
            List<string> boxes = CloseMessageBoxes(() =>
                HostExample.Program.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GradingOptimization.dll")));
            return output + writer + string.Join("\n", boxes.Select(b => "MessageBox: " + b));
        }

        /// <summary>Runs the action; each message box it shows is read and closed (OK) as the user would.</summary>
        public static List<string> CloseMessageBoxes(Action action)
        {
            var boxes = new List<string>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (System.Windows.Forms.Form form in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToList())
                    {
                        boxes.Add(form.Text + ": " + string.Join(" ", form.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                            .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(form))));
                        form.Close();
                    }
                };
                timer.Start();
                action();
            }
            return boxes;
        }
    }
}
