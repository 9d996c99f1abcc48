// Stand-in for the CAD host's API (Autodesk.AutoCAD.EditorInput), written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// The members get the default numbers 0 to 4 in this stub, not the values AutoCAD gives them,
    /// and AutoCAD's Modeless and Other statuses are absent, so code that casts a status to a
    /// number or stores it sees different values.
    /// </summary>
    public enum PromptStatus
    {
        None,
        OK,
        Keyword,
        Cancel,
        Error
    }

    public enum SamplerStatus
    {
        OK,
        NoChange,
        Cancel
    }

    [Flags]
    public enum UserInputControls
    {
        /// <summary>
        /// Only this flag is defined here, while AutoCAD's enum has more, such as
        /// Accept3dCoordinates. EditorJigPrompts.AcquirePoint reads only this bit, so any other bit
        /// a caller sets has no effect in this stub.
        /// </summary>
        NullResponseAccepted = 8
    }

    public partial class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }

        public string StringResult { get; }
    }

    public partial class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, string stringResult, Point3d value)
            : base(status, stringResult)
        {
            Value = value;
        }

        public Point3d Value { get; }
    }

    public partial class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }

        public SelectionSet Value { get; }
    }

    public abstract partial class SelectionSet : IDisposable
    {
        public abstract ObjectId[] GetObjectIds();

        public void Dispose()
        {
        }
    }

    internal sealed partial class IdSelectionSet : SelectionSet
    {
        private readonly ObjectId[] m_ids;

        public IdSelectionSet(IEnumerable<ObjectId> ids)
        {
            m_ids = ids.ToArray();
        }

        public override ObjectId[] GetObjectIds()
        {
            return (ObjectId[])m_ids.Clone();
        }
    }

    public delegate void SelectionAddedEventHandler(object sender, SelectionAddedEventArgs e);

    public partial class SelectionAddedEventArgs : EventArgs
    {
        private readonly ObjectId[] m_added;
        private readonly HashSet<int> m_removed = new HashSet<int>();

        internal SelectionAddedEventArgs(ObjectId[] added)
        {
            m_added = added;
            AddedObjects = new IdSelectionSet(added);
        }

        public SelectionSet AddedObjects { get; }

        /// <summary>Drops the added object at this index (an index into AddedObjects).</summary>
        public void Remove(int index)
        {
            m_removed.Add(index);
        }

        internal IEnumerable<ObjectId> Kept => m_added.Where((id, i) => !m_removed.Contains(i));
    }

    /// <summary>A DXF filter: code 0 (the object's DXF name, comma-separated, `*` wildcard) inside
    /// `&lt;OR`/`&lt;AND`/`&lt;NOT` groups (code -4); the top level is AND. Other codes are not checked.</summary>
    public partial class SelectionFilter
    {
        private readonly TypedValue[] m_values;

        public SelectionFilter(TypedValue[] value)
        {
            m_values = value ?? new TypedValue[0];
        }

        internal bool Matches(DBObject obj)
        {
            int pos = 0;
            return MatchGroup(obj, "AND", ref pos);
        }

        private bool MatchGroup(DBObject obj, string op, ref int pos)
        {
            var results = new List<bool>();
            while (pos < m_values.Length)
            {
                TypedValue tv = m_values[pos++];
                string text = Convert.ToString(tv.Value, CultureInfo.InvariantCulture) ?? string.Empty;
                if (tv.TypeCode == (short)DxfCode.Operator && text.StartsWith("<"))
                {
                    results.Add(MatchGroup(obj, text.Substring(1).ToUpperInvariant(), ref pos));
                }
                else if (tv.TypeCode == (short)DxfCode.Operator && text.EndsWith(">"))
                {
                    break;
                }
                else if (tv.TypeCode == (short)DxfCode.Start)
                {
                    string dxfName = RXObject.GetClass(obj.GetType()).DxfName ?? string.Empty;
                    results.Add(text.Split(',').Any(p => WildMatch(p.Trim(), dxfName)));
                }
            }
            switch (op)
            {
                case "OR": return results.Any(r => r);
                case "NOT": return !results.All(r => r);
                default: return results.All(r => r);
            }
        }

        private static bool WildMatch(string pattern, string name)
        {
            string regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(name, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
    }

    public partial class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }

        public bool AllowDuplicates { get; set; }

        /// <summary>
        /// This option and RejectObjectsOnLockedLayers are stored but never read by GetSelection in
        /// this stub. Objects on locked layers are therefore still accepted and no subentities are
        /// picked, unlike AutoCAD, which honours both options.
        /// </summary>
        public bool AllowSubSelections { get; set; }

        public bool RejectObjectsOnLockedLayers { get; set; }

        public bool SingleOnly { get; set; }
    }

    public partial class PromptKeywordOptions
    {
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            // In this stub the keywords come only from globalKeywords. The bracketed list in
            // messageAndKeywords is shown as it is, but it is not parsed or checked against the
            // global list, unlike AutoCAD's constructor, which takes the local keywords from the
            // message.
            Keywords = Editor.SplitKeywords(globalKeywords);
        }

        internal string Message { get; }

        internal string[] Keywords { get; }

        public bool AllowNone { get; set; }

        public bool AllowArbitraryInput { get; set; }
    }

    public abstract partial class JigPromptOptions
    {
        public UserInputControls UserInputControls { get; set; }

        internal string Message { get; set; }

        internal string[] Keywords { get; set; } = new string[0];
    }

    public partial class JigPromptPointOptions : JigPromptOptions
    {
        public JigPromptPointOptions(string message)
        {
            Message = message;
        }

        public JigPromptPointOptions(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            Keywords = Editor.SplitKeywords(globalKeywords);
        }
    }

    public abstract partial class JigPrompts
    {
        public abstract PromptPointResult AcquirePoint(JigPromptPointOptions options);
    }

    internal sealed partial class EditorJigPrompts : JigPrompts
    {
        private readonly Editor m_editor;

        public EditorJigPrompts(Editor editor)
        {
            m_editor = editor;
        }

        public PromptPointResult Last { get; private set; }

        public override PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            bool allowNone = (options.UserInputControls & UserInputControls.NullResponseAccepted) != 0;
            Last = m_editor.ReadPoint(options.Message, options.Keywords, allowNone);
            return Last;
        }
    }

    public abstract partial class DrawJig
    {
        protected internal abstract SamplerStatus Sampler(JigPrompts prompts);

        protected internal abstract bool WorldDraw(WorldDraw draw);

        protected internal virtual void ViewportDraw(ViewportDraw draw)
        {
        }
    }

    /// <summary>The command line of one document: prompts read answers from Input, messages go to Output.</summary>
    public partial class Editor
    {
        private readonly Document m_document;
        private ObjectId[] m_implied = new ObjectId[0];

        internal Editor(Document document)
        {
            m_document = document;
        }

        // stand-in helper: where prompts read the user's answers (one a line).
        public static TextReader Input { get; set; } = Console.In;

        // stand-in helper: where messages and prompts are written.
        public static TextWriter Output { get; set; } = Console.Out;

        public event SelectionAddedEventHandler SelectionAdded;

        public bool IsQuiescent => string.IsNullOrEmpty(m_document.CommandInProgress);

        public void WriteMessage(string message)
        {
            Output.Write(message);
            Output.Flush();
        }

        public void WriteMessage(string message, params object[] parameter)
        {
            WriteMessage(string.Format(message, parameter));
        }

        public PromptPointResult GetPoint(string message)
        {
            return ReadPoint(message, new string[0], true);
        }

        public PromptResult GetString(string message)
        {
            // The whole trimmed line is returned as the string, spaces included. In AutoCAD's
            // GetString, a space ends the input by default, as Enter does.
            string line = Ask(message);
            return line == null ? new PromptResult(PromptStatus.Cancel, null) : new PromptResult(PromptStatus.OK, line);
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                string message = options.Message ?? string.Empty;
                string line = Ask(message.Contains("[") ? message : message + " [" + string.Join("/", options.Keywords) + "]");
                if (line == null)
                {
                    return new PromptResult(PromptStatus.Cancel, null);
                }
                if (line.Length == 0 && options.AllowNone)
                {
                    return new PromptResult(PromptStatus.None, string.Empty);
                }
                string keyword = MatchKeyword(line, options.Keywords);
                if (keyword != null || (options.AllowArbitraryInput && line.Length > 0))
                {
                    return new PromptResult(PromptStatus.OK, keyword ?? line);
                }
                WriteMessage("Invalid option keyword.\n");
            }
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            string line = Ask(options.MessageForAdding ?? "Select objects");
            if (line == null)
            {
                return new PromptSelectionResult(PromptStatus.Cancel, null);
            }
            var found = new List<ObjectId>();
            // This stub has no picking on screen. Instead, each typed word is read as a
            // hexadecimal entity handle, with or without parentheses, so "(2A) 2B" names two
            // objects. A word that does not resolve to a live object prints an invalid-selection
            // line and is skipped.
            foreach (string word in line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                ObjectId id = FindObject(word);
                DBObject obj = id.IsNull ? null : m_document.Database.GetDBObject(id);
                if (obj == null || obj.IsErased)
                {
                    WriteMessage("*Invalid selection* " + word + "\n");
                }
                else if ((filter == null || filter.Matches(obj)) && (options.AllowDuplicates || !found.Contains(id)))
                {
                    found.Add(id);
                }
            }
            if (options.SingleOnly && found.Count > 1)
            {
                found.RemoveRange(1, found.Count - 1);
            }
            WriteMessage(found.Count + " found\n");
            if (found.Count > 0 && SelectionAdded != null)
            {
                var e = new SelectionAddedEventArgs(found.ToArray());
                SelectionAdded(this, e);
                found = e.Kept.ToList();
            }
            return found.Count == 0
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new IdSelectionSet(found));
        }

        public PromptSelectionResult SelectImplied()
        {
            ObjectId[] ids = m_implied.Where(id => !id.IsErased).ToArray();
            return ids.Length == 0
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new IdSelectionSet(ids));
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects)
        {
            m_implied = (selectedObjects ?? new ObjectId[0]).ToArray();
            m_document.RaiseImpliedSelectionChanged();
        }

        /// <summary>One sample of the jig at the point read, then its drawing; Keyword, None or Cancel
        /// as answered.</summary>
        public PromptResult Drag(DrawJig jig)
        {
            var prompts = new EditorJigPrompts(this);
            SamplerStatus status = jig.Sampler(prompts);
            PromptPointResult answer = prompts.Last;
            if (status == SamplerStatus.Cancel || answer == null || answer.Status == PromptStatus.Cancel)
            {
                return new PromptResult(PromptStatus.Cancel, null);
            }
            if (answer.Status == PromptStatus.OK && !jig.WorldDraw(new WorldDraw()))
            {
                jig.ViewportDraw(new ViewportDraw());
            }
            return answer;
        }

        internal PromptPointResult ReadPoint(string message, string[] keywords, bool allowNone)
        {
            while (true)
            {
                string line = Ask(message);
                if (line == null)
                {
                    return new PromptPointResult(PromptStatus.Cancel, null, Point3d.Origin);
                }
                if (line.Length == 0 && allowNone)
                {
                    return new PromptPointResult(PromptStatus.None, string.Empty, Point3d.Origin);
                }
                if (TryParsePoint(line, out Point3d point))
                {
                    return new PromptPointResult(PromptStatus.OK, null, point);
                }
                string keyword = MatchKeyword(line, keywords);
                if (keyword != null)
                {
                    return new PromptPointResult(PromptStatus.Keyword, keyword, Point3d.Origin);
                }
                WriteMessage("Point or option keyword required.\n");
            }
        }

        /// <summary>Writes the prompt, reads one answer line (echoed); null for `*cancel*` or the end of input.</summary>
        private string Ask(string message)
        {
            string prompt = (message ?? string.Empty).TrimStart('\n');
            WriteMessage(prompt.TrimEnd().EndsWith(":") ? prompt : prompt + ": ");
            string line = Input.ReadLine();
            WriteMessage((line ?? "*cancel*") + "\n");
            if (line == null || line.Trim().Equals("*cancel*", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return line.Trim();
        }

        private ObjectId FindObject(string handleText)
        {
            long value;
            if (!long.TryParse(handleText.Trim('(', ')'), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
            {
                return ObjectId.Null;
            }
            try
            {
                return m_document.Database.GetObjectId(false, new Handle(value), 0);
            }
            catch (System.Exception)
            {
                return ObjectId.Null;
            }
        }

        internal static string[] SplitKeywords(string keywords)
        {
            return (keywords ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string MatchKeyword(string answer, string[] keywords)
        {
            if (answer.Length == 0)
            {
                return null;
            }
            answer = answer.TrimStart('_');
            return keywords.FirstOrDefault(k => k.Equals(answer, StringComparison.OrdinalIgnoreCase))
                ?? keywords.FirstOrDefault(k => k.StartsWith(answer, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Parses `x,y[,z]` (invariant culture).</summary>
        internal static bool TryParsePoint(string text, out Point3d point)
        {
            point = Point3d.Origin;
            // Only absolute x,y or x,y,z input is accepted in this stub. Relative (@) or polar (<)
            // input, which AutoCAD takes at a point prompt, fails to parse here and ReadPoint then
            // tries it as a keyword.
            string[] parts = text.Split(',');
            var values = new double[3];
            if (parts.Length < 2 || parts.Length > 3)
            {
                return false;
            }
            for (int i = 0; i < parts.Length; i++)
            {
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    return false;
                }
            }
            point = new Point3d(values[0], values[1], values[2]);
            return true;
        }
    }
}
