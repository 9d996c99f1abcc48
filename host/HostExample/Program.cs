// The host example: loads the plug-in and plays the CAD host's command line on standard input (design.md, "The start").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.Windows.ToolPalette;
using Autodesk.Civil.ApplicationServices;
using TinSurface = Autodesk.Civil.DatabaseServices.TinSurface;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace HostExample
{
    public static class Program
    {
        private static readonly Dictionary<string, MethodInfo> s_commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, MethodInfo> s_lisp = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, MethodInfo> s_js = new Dictionary<string, MethodInfo>();
        private static readonly Dictionary<(Document, Type), object> s_instances = new Dictionary<(Document, Type), object>();
        private static readonly Dictionary<string, Type> s_toolTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Tool> s_tools = new Dictionary<string, Tool>(StringComparer.OrdinalIgnoreCase);
        private static IExtensionApplication s_app;
        private static int s_modalLines;

        private static Document Doc => AcApp.DocumentManager.MdiActiveDocument;

        private static TextWriter Out => Editor.Output;

        /// <summary>Args: [plug-in path]. Reads command lines from Editor.Input until QUIT or the end of input.</summary>
        public static int Main(string[] args)
        {
            string path = args.Length > 0 ? args[0] : FindPlugin();
            if (!File.Exists(path))
            {
                Console.Error.WriteLine("The plug-in is not at " + Path.GetFullPath(path) + "; give its path as the first argument.");
                return 1;
            }
            // A document exists before Load, so Initialize and the queue drain find an active
            // document.
            AcApp.DocumentManager.Add("Drawing1.dwg");
            Load(path);
            string line;
            while ((line = NextLine()) != null)
            {
                if (!Run(line))
                    return 0;
            }
            // At the end of input QUIT is still run, so the plug-in is terminated on both ways
            // out.
            Run("QUIT");
            return 0;
        }

        /// <summary>Loads the plug-in, finds its commands, Lisp functions and page callbacks, and initializes it.</summary>
        public static void Load(string path)
        {
            Assembly plugin = Assembly.LoadFrom(path);
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            Type[] types;
            try
            {
                types = plugin.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types that failed to load are null in this array.
                types = e.Types.Where(t => t != null).ToArray(); // WPF types don't load under Mono
            }
            foreach (MethodInfo m in types.SelectMany(t => t.GetMethods(all)))
            {
                try
                {
                    // If two methods claim the same name, the last one found wins. Command and
                    // Lisp names ignore case; JS names do not.
                    m.GetCustomAttributes<CommandMethodAttribute>().ToList().ForEach(a => s_commands[a.GlobalName] = m);
                    m.GetCustomAttributes<LispFunctionAttribute>().ToList().ForEach(a => s_lisp[a.GlobalName] = m);
                    m.GetCustomAttributes<JavaScriptCallbackAttribute>().ToList().ForEach(a => s_js[a.Name] = m);
                }
                catch (FileNotFoundException)
                {
                    // a method whose signature names a WPF type: no command of the host's
                }
            }
            foreach (Type t in types.Where(t => typeof(Tool).IsAssignableFrom(t)))
                s_toolTypes[t.GetCustomAttribute<ToolAttribute>(false)?.Name ?? t.Name] = t;
            // First throws if the plug-in has no concrete IExtensionApplication.
            Type appType = types.First(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract);
            s_app = (IExtensionApplication)Activator.CreateInstance(appType);
            s_app.Initialize();
            // While a modal dialog of the plug-in is up, the host's message loop takes the next line
            // (a page's answer, played as a JS line).
            Autodesk.AutoCAD.ApplicationServices.Application.ModalMessageLoop = () =>
            {
                string line = NextLine();
                if (line == null)
                    return false;
                s_modalLines++;
                Run(line);
                return true;
            };
            // The empty line runs nothing, but it pumps events and runs what Initialize queued.
            Run("");
        }

        /// <summary>The next line of the command line, echoed as the host shows it; null at the end of input.</summary>
        public static string NextLine()
        {
            string line = Editor.Input.ReadLine();
            if (line != null)
                Out.WriteLine("Command: " + line);
            return line;
        }

        /// <summary>Runs one command line, then what the plug-in queued with SendStringToExecute; false after QUIT.</summary>
        public static bool Run(string line)
        {
            bool goOn = Execute(line);
            System.Windows.Forms.Application.DoEvents(); // the host's message loop: timers tick
            // Doc is read again on each pass. Commands queued by queued commands are drained too,
            // and the loop ends once no document is active.
            while (Doc != null && Doc.PendingInput.Count > 0)
            {
                foreach (string queued in Doc.PendingInput.Dequeue().Replace("\u0003", "").Split('\n').Where(l => l.Trim().Length > 0))
                {
                    Out.WriteLine("Command: " + queued.Trim());
                    Execute(queued);
                }
            }
            return goOn;
        }

        private static bool Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith(";"))
                return true;
            try
            {
                if (line.StartsWith("("))
                {
                    Out.WriteLine(Format(CallLisp(line)));
                    return true;
                }
                string[] a = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // A leading '_' or '.' is dropped, so "_.line" runs LINE. rest is the text after
                // the first word and tail the text after the second; "JS pick a b" gives tail "a
                // b". a is cut to the arguments only after tail is taken.
                string word = a[0].TrimStart('_', '.').ToUpperInvariant(), rest = line.Substring(a[0].Length).Trim();
                string tail = a.Length > 1 ? rest.Substring(a[1].Length).Trim() : "";
                a = a.Skip(1).ToArray();
                switch (word)
                {
                    case "QUIT":
                        AcApp.RaiseQuitWillStart();
                        s_app?.Terminate();
                        return false;
                    case "NEW": AcApp.DocumentManager.Add(rest); break;
                    case "OPEN": AcApp.DocumentManager.AppContextOpenDocument(rest); break;
                    case "CLOSE": AcApp.DocumentManager.CloseAndDiscard(Doc); break;
                    case "ERASE": Command(word, () => Erase(a.Select(Id).ToList(), true)); break;
                    // UNDO un-erases the last ERASE. Erase(false) empties the list, so a second
                    // UNDO does nothing.
                    case "UNDO": Command(word, () => Erase(s_erased, false)); break;
                    case "WAIT": Wait(); break;
                    case "TOOLPALETTES": case "TOOLPALETTESCLOSE": Command(word, () => AcApp.SetSystemVariable("TPSTATE", (short)(word == "TOOLPALETTES" ? 1 : 0))); break;
                    case "SELECT": Doc.Editor.SetImpliedSelection(a.Select(Id).ToArray()); break;
                    // The callback gets everything after its name as one string; a null result
                    // prints as nil.
                    case "JS": Out.WriteLine(s_js[a[0]].Invoke(Target(s_js[a[0]]), new object[] { tail }) ?? "nil"); break;
                    case "MENU": Menu(Id(a[0]), tail); break;
                    case "TOOL": ToolLine(a[0], tail); break;
                    case "SAVE": Command("QSAVE", () => Doc.Database.Save(Doc.Database.Filename)); break;
                    // GRIP takes a handle, an optional index and an optional offset point. The
                    // offset is that point minus the origin.
                    case "GRIP": Command("GRIP_STRETCH", () => Grip(Id(a[0]), a.Length > 1 ? int.Parse(a[1]) : -1, a.Length > 2 ? Point(a[2]) - Point3d.Origin : new Vector3d(0, 0, 0))); break;
                    case "PLINE": Command(word, () => Print(Append(Pline(a)))); break;
                    case "LINE": Command(word, () => Print(Append(new Line(Point(a[0]), Point(a[1]))))); break;
                    case "3DPOLY": Command(word, () => Print(Append(new Polyline3d(Poly3dType.SimplePoly, Points(a), IsClosed(a))))); break;
                    case "POINT": Command(word, () => Print(InTransaction(() => CivilDocument.GetCivilDocument(Doc.Database).CogoPoints.Add(Point(a[0]), true)))); break;
                    case "TINSURF": Command(word, () => Print(InTransaction(() => TinSurf(a)))); break;
                    default:
                        if (s_commands.TryGetValue(word, out MethodInfo command))
                            Command(word, () => command.Invoke(Target(command), null));
                        else
                            Out.WriteLine("Unknown command \"" + word + "\".");
                        break;
                }
            }
            catch (System.Exception e)
            {
                // A plug-in method invoked by reflection throws TargetInvocationException, so the
                // inner exception is unwrapped to show the plug-in's own message. Only the short
                // form goes to the command line; the full trace goes to standard error. Errors
                // never stop the input loop.
                System.Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Out.WriteLine("; error: " + inner.GetType().Name + ": " + inner.Message);
                Console.Error.WriteLine(inner);
            }
            return true;
        }

        /// <summary>The user waits (for a program the plug-in started): the host's message loop runs until a dialog has read lines, 60 s at most.</summary>
        private static void Wait()
        {
            int lines = s_modalLines;
            // The message loop is pumped every 20 ms until a dialog has read a line or 60 seconds
            // have passed.
            for (DateTime until = DateTime.Now.AddSeconds(60); s_modalLines == lines && DateTime.Now < until; System.Threading.Thread.Sleep(20))
                System.Windows.Forms.Application.DoEvents();
        }

        /// <summary>As the host runs a command: events around it, the document locked while it runs.</summary>
        private static void Command(string name, Action action)
        {
            // The document is taken once, so the end event goes to the document that got the start
            // event, even if the action changes the active document.
            Document doc = Doc;
            doc.RaiseCommandWillStart(name);
            bool done = false;
            try
            {
                using (doc.LockDocument(DocumentLockMode.Write, name, name, false))
                    action();
                done = true;
            }
            finally
            {
                // done is set only when the action returns. An exception raises CommandFailed and
                // then goes on to Execute's catch. In both cases the document lock is released
                // before the end event.
                if (done)
                    doc.RaiseCommandEnded(name);
                else
                    doc.RaiseCommandFailed(name);
            }
        }

        /// <summary>Static methods have no target; instance methods get one instance of their class per document.</summary>
        private static object Target(MethodInfo m)
        {
            if (m.IsStatic)
                return null;
            // The key includes the document, so each document gets its own instance. Non-public
            // constructors are allowed.
            if (!s_instances.TryGetValue((Doc, m.DeclaringType), out object instance))
                s_instances[(Doc, m.DeclaringType)] = instance = Activator.CreateInstance(m.DeclaringType, true);
            return instance;
        }

        /// <summary>(name args...): strings, integers (Int16, else Int32), reals, T, nil, lists; a list of three reals is a Point3d.</summary>
        private static object CallLisp(string text)
        {
            // The tokens are quoted strings with backslash escapes, single parens, quote marks and
            // any other run of non-space text. For example, (f 1 2.5) gives "(", "f", "1", "2.5",
            // ")". Starting at 2 skips the open paren and the function name; a missing close paren
            // ends in an index error that Execute reports.
            List<string> tokens = Regex.Matches(text, "\"(?:\\\\.|[^\"\\\\])*\"|[()']|[^\\s()'\"]+").Cast<Match>().Select(m => m.Value).ToList();
            var values = new List<TypedValue>();
            int pos = 2;
            while (tokens[pos] != ")")
                ReadValue(tokens, ref pos, values);
            if (!s_lisp.TryGetValue(tokens[1], out MethodInfo function))
                throw new InvalidOperationException("no function definition: " + tokens[1]);
            // A call with no arguments passes null, not an empty ResultBuffer.
            return function.Invoke(Target(function), new object[] { values.Count == 0 ? null : new ResultBuffer(values.ToArray()) });
        }

        private static void ReadValue(List<string> tokens, ref int pos, List<TypedValue> values)
        {
            string token = tokens[pos++];
            if (token == "'")
            {
                // A quote only reads the value after it, so '(1 2) reads the same as (1 2).
                ReadValue(tokens, ref pos, values);
            }
            else if (token == "(")
            {
                var inner = new List<TypedValue>();
                while (tokens[pos] != ")")
                    ReadValue(tokens, ref pos, inner);
                pos++;
                // Exactly three reals become one Point3d. So (1.0 2.0 3.0) is a point, while (1 2
                // 3) holds integers and stays a list between ListBegin and ListEnd.
                if (inner.Count == 3 && inner.All(v => v.TypeCode == (short)LispDataType.Double))
                    values.Add(new TypedValue((int)LispDataType.Point3d, new Point3d(inner.Select(v => (double)v.Value).ToArray())));
                else
                    values.AddRange(new[] { new TypedValue((int)LispDataType.ListBegin) }.Concat(inner).Concat(new[] { new TypedValue((int)LispDataType.ListEnd) }));
            }
            else if (token.StartsWith("\""))
                values.Add(new TypedValue((int)LispDataType.Text, Regex.Unescape(token.Substring(1, token.Length - 2))));
            else if (token.Equals("T", StringComparison.OrdinalIgnoreCase) || token.Equals("nil", StringComparison.OrdinalIgnoreCase))
                values.Add(new TypedValue(token.Length == 1 ? (int)LispDataType.T_atom : (int)LispDataType.Nil));
            else if (long.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n))
                values.Add(n >= short.MinValue && n <= short.MaxValue ? new TypedValue((int)LispDataType.Int16, (short)n) : new TypedValue((int)LispDataType.Int32, (int)n));
            else if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                values.Add(new TypedValue((int)LispDataType.Double, d));
            else
                throw new FormatException("not a value the host example reads: " + token);
        }

        /// <summary>A Lisp function's result as the command line shows it.</summary>
        private static string Format(object value)
        {
            if (!(value is ResultBuffer buffer))
                return value == null || false.Equals(value) ? "nil" : true.Equals(value) ? "T" : Atom(value);
            var text = new StringBuilder();
            int depth = 0, topLevel = 0;
            foreach (TypedValue tv in buffer.AsArray())
            {
                // This counts the values that start at depth zero; a ListEnd is counted only after
                // its depth drops. ListBegin 1 2 ListEnd gives one and prints (1 2). The atoms "a"
                // and 5 give two and print ("a" 5). An empty buffer gives zero and prints nil.
                topLevel += depth == 0 && tv.TypeCode != (short)LispDataType.ListEnd ? 1 : 0;
                switch ((LispDataType)tv.TypeCode)
                {
                    case LispDataType.ListBegin: text.Append('('); depth++; break;
                    case LispDataType.ListEnd: text.Append(") "); depth--; break;
                    case LispDataType.T_atom: text.Append("T "); break;
                    case LispDataType.Nil: text.Append("nil "); break;
                    default: text.Append(Atom(tv.Value)).Append(' '); break;
                }
            }
            // Each atom and close paren is written with a trailing space. This removes the space
            // before a close paren, turning "(1 2 ) " into "(1 2)".
            string list = text.ToString().Replace(" )", ")").Trim();
            return topLevel == 0 ? "nil" : topLevel == 1 ? list : "(" + list + ")";
        }

        private static string Atom(object value)
        {
            switch (value)
            {
                case string s: return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                // Enums show as their number.
                case Enum e: return Convert.ToInt64(e).ToString(CultureInfo.InvariantCulture);
                case Point3d p: return "(" + Atom(p.X) + " " + Atom(p.Y) + " " + Atom(p.Z) + ")";
                // This gives at least one decimal and at most eleven: 2 shows as 2.0 and 0.125 as
                // 0.125.
                case double d: return d.ToString("0.0##########", CultureInfo.InvariantCulture);
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Right-click on the entity: its class's menu extensions pop up, then the item at the path is clicked.</summary>
        private static void Menu(ObjectId id, string path)
        {
            // The entity is selected before the popups, so popup handlers see it.
            Doc.Editor.SetImpliedSelection(new[] { id });
            var items = new List<MenuItem>();
            foreach (ContextMenuExtension extension in Autodesk.AutoCAD.ApplicationServices.Application.GetObjectContextMenuExtensions(id.ObjectClass))
            {
                extension.RaisePopup();
                items.AddRange(extension.MenuItems.Cast<MenuItem>());
            }
            MenuItem item = null;
            foreach (string text in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                item = items.FirstOrDefault(i => i.Visible && string.Equals(i.Text, text.Trim(), StringComparison.OrdinalIgnoreCase));
                if (item == null)
                    break;
                items = item.MenuItems.Cast<MenuItem>().ToList();
            }
            // If the path stops at a missing text, or ends on an item with visible children, the
            // current level is listed instead of clicked.
            if (item == null || items.Any(i => i.Visible))
                Out.WriteLine("Menu: " + string.Join(" | ", items.Where(i => i.Visible).Select(i => i.Text)));
            else
                item.PerformClick();
        }

        /// <summary>The entity's grips (through its grip overrules): listed without an index, else made hot and moved.</summary>
        private static void Grip(ObjectId id, int index, Vector3d offset)
        {
            var grips = new GripDataCollection();
            InTransaction(() =>
            {
                var entity = (Entity)id.Database.TransactionManager.TopTransaction.GetObject(id, OpenMode.ForRead);
                entity.GetGripPoints(grips, 1.0, Convert.ToInt32(AcApp.GetSystemVariable("GRIPSIZE")), Vector3d.ZAxis, default(GetGripPointsFlags));
                return id;
            });
            List<GripData> list = grips.Cast<GripData>().ToList();
            // An index of -1 or one out of range lists the grips.
            if (index < 0 || index >= list.Count)
                new[] { list.Count + " grips" }.Concat(list.SelectMany((g, i) => new[] { i + ": " + g.GetType().Name + " " + Atom(g.GripPoint) }.Concat(Drawn(id, g)))).ToList().ForEach(Out.WriteLine);
            else if (list[index].OnHotGrip(id, default(GripData.Context)) != GripData.ReturnValue.GripHotToWarm && !offset.IsZeroLength())
                InTransaction(() =>
                {
                    var moved = new GripDataCollection();
                    moved.Add(list[index]);
                    ((Entity)id.Database.TransactionManager.TopTransaction.GetObject(id, OpenMode.ForWrite)).MoveGripPointsAt(moved, offset, default(MoveGripPointsFlags));
                    return id;
                });
        }

        /// <summary>TOOL name: the tool on the tool palette is clicked; TOOL name ?: its property grid is listed;
        /// TOOL name Property=value: a value is entered in its grid. One tool object per name, as the palette keeps it.</summary>
        private static void ToolLine(string name, string rest)
        {
            // One object per tool name lives for the whole run. An unknown name throws from the
            // s_toolTypes lookup.
            if (!s_tools.TryGetValue(name, out Tool tool))
                s_tools[name] = tool = (Tool)Activator.CreateInstance(s_toolTypes[name]);
            var grid = (CustomToolBase)tool;
            if (rest == "?")
            {
                foreach (PropertyInfo p in tool.GetType().GetProperties().Where(p => p.GetCustomAttribute<System.Runtime.InteropServices.DispIdAttribute>() != null)
                    .OrderBy(p => p.GetCustomAttribute<System.Runtime.InteropServices.DispIdAttribute>().Value))
                {
                    int dispId = p.GetCustomAttribute<System.Runtime.InteropServices.DispIdAttribute>().Value;
                    grid.ShowProperty(dispId, out int show);
                    if (show == 0)
                        continue;
                    grid.GetDisplayName(dispId, out string displayName);
                    grid.GetDisplayString(dispId, out string text);
                    grid.GetPredefinedStrings(dispId, out tagCALPOLESTR strings, out tagCADWORD cookies);
                    string choices = strings.cElems == 0 ? "" : " [" + string.Join("/", strings.ToArray()) + "]";
                    // The grid hands over buffers that the caller frees.
                    strings.Free();
                    cookies.Free();
                    Out.WriteLine(p.Name + " \"" + displayName + "\": " + text + choices);
                }
            }
            else if (rest.Contains("="))
            {
                // A value offered in the grid's list is entered by its cookie; any other is typed in.
                PropertyInfo p = tool.GetType().GetProperty(rest.Substring(0, rest.IndexOf('=')).Trim());
                string text = rest.Substring(rest.IndexOf('=') + 1).Trim();
                // A property without a DispId is looked up with -1.
                int dispId = p.GetCustomAttribute<System.Runtime.InteropServices.DispIdAttribute>()?.Value ?? -1;
                grid.GetPredefinedStrings(dispId, out tagCALPOLESTR strings, out tagCADWORD cookies);
                int pick = Array.FindIndex(strings.ToArray(), t => string.Equals(t, text, StringComparison.OrdinalIgnoreCase));
                object value = null;
                if (pick >= 0)
                    grid.GetPredefinedValue(dispId, cookies.ToArray()[pick], out value);
                strings.Free();
                cookies.Free();
                p.SetValue(tool, pick >= 0 ? value : Convert.ChangeType(text, p.PropertyType, CultureInfo.InvariantCulture));
            }
            else
                tool.Execute(0, 0, 0, 0);
        }

        /// <summary>What the grip draws (as the host shows a warm grip): the bands it draws, with colour and transparency.</summary>
        private static IEnumerable<string> Drawn(ObjectId id, GripData grip)
        {
            var draw = new Autodesk.AutoCAD.GraphicsInterface.ViewportDraw();
            grip.ViewportDraw(draw, id, GripData.DrawType.WarmGrip, null, Convert.ToInt32(AcApp.GetSystemVariable("GRIPSIZE")));
            return draw.Drawn.Where(d => d.Kind == "Polyline" && d.Points.Count > 0).Select(d => "   band " + Atom(d.Points.First()) + ".." + Atom(d.Points.Last()) + " color " + d.TrueColor + " " + d.Transparency);
        }

        private static Polyline Pline(string[] a)
        {
            var polyline = new Polyline();
            foreach (Point3d p in Points(a))
                polyline.AddVertexAt(polyline.NumberOfVertices, new Point2d(p.X, p.Y), 0, 0, 0);
            polyline.Closed = IsClosed(a);
            return polyline;
        }

        /// <summary>TINSURF name x0,y0 nx ny step z...: nx by ny points, row by row from (x0,y0); one z makes it flat.</summary>
        private static ObjectId TinSurf(string[] a)
        {
            // "TINSURF S 0,0 3 2 10 5" adds six points at x 0, 10, 20 and y 0, 10, all at z 5.
            // With several z values there must be nx*ny of them in row order: k%nx gives the
            // column and k/nx the row.
            ObjectId id = TinSurface.Create(Doc.Database, a[0]);
            Point3d origin = Point(a[1]);
            int nx = int.Parse(a[2]), ny = int.Parse(a[3]);
            double step = double.Parse(a[4], CultureInfo.InvariantCulture);
            double[] z = a.Skip(5).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            var points = new Point3dCollection();
            for (int k = 0; k < nx * ny; k++)
                points.Add(new Point3d(origin.X + k % nx * step, origin.Y + k / nx * step, z.Length == 1 ? z[0] : z[k]));
            ((TinSurface)Doc.Database.TransactionManager.TopTransaction.GetObject(id, OpenMode.ForWrite)).AddVertices(points);
            return id;
        }

        private static List<ObjectId> s_erased = new List<ObjectId>();

        /// <summary>ERASE h...: erases the entities; UNDO brings back those of the last ERASE (the stand-in's only undo).</summary>
        private static void Erase(List<ObjectId> ids, bool erasing)
        {
            InTransaction(() =>
            {
                // Erased objects are opened too, so that UNDO can un-erase them.
                ids.ForEach(id => Doc.Database.TransactionManager.TopTransaction.GetObject(id, OpenMode.ForWrite, true).Erase(erasing));
                return ObjectId.Null;
            });
            s_erased = erasing ? ids : new List<ObjectId>();
        }

        private static ObjectId Append(Entity entity) => InTransaction(() =>
        {
            Transaction tr = Doc.Database.TransactionManager.TopTransaction;
            ObjectId id = ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Doc.Database), OpenMode.ForWrite)).AppendEntity(entity);
            // The entity is appended first, then registered with the transaction.
            tr.AddNewlyCreatedDBObject(entity, true);
            return id;
        });

        private static ObjectId InTransaction(Func<ObjectId> work)
        {
            // If work throws, the transaction is disposed without a commit and its changes are
            // dropped.
            using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
            {
                ObjectId id = work();
                tr.Commit();
                return id;
            }
        }

        private static void Print(ObjectId id) => Out.WriteLine(id.Handle.ToString());

        private static ObjectId Id(string handle)
        {
            // Handles are hex with optional parens: "2A" and "(2A)" both give 0x2A.
            ObjectId id = Doc.Database.GetObjectId(false, new Handle(Convert.ToInt64(handle.Trim('(', ')'), 16)), 0);
            return id.IsValid ? id : throw new ArgumentException("no object with handle " + handle);
        }

        /// <summary>
        /// A "C" anywhere in the arguments closes the shape; Points skips it.
        /// </summary>
        private static bool IsClosed(string[] a) => a.Any(s => s.Equals("C", StringComparison.OrdinalIgnoreCase));

        private static Point3dCollection Points(IEnumerable<string> a)
        {
            var points = new Point3dCollection();
            foreach (string s in a.Where(s => !s.Equals("C", StringComparison.OrdinalIgnoreCase)))
                points.Add(Point(s));
            return points;
        }

        private static Point3d Point(string text) =>
            new Point3d(text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).Concat(new[] { 0.0 }).Take(3).ToArray());

        /// <summary>plugin/bin/Debug/net48/GradingOptimization.dll in the nearest folder above this program that has it, else from here.</summary>
        private static string FindPlugin()
        {
            const string relative = "plugin/bin/Debug/net48/GradingOptimization.dll";
            // The search walks from the program's folder up to the root. If the file is not found,
            // the relative path is returned, so Main's message shows it in full.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, relative)))
                    return Path.Combine(dir.FullName, relative);
            }
            return relative;
        }
    }
}
