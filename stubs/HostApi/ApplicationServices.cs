// Stand-in for the CAD host's API (Autodesk.AutoCAD.ApplicationServices[.Core]), written from the plug-in's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public delegate void DocumentLockModeChangedEventHandler(object sender, DocumentLockModeChangedEventArgs e);

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public partial class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public partial class DocumentLockModeChangedEventArgs : EventArgs
    {
        public DocumentLockModeChangedEventArgs(Document document, DocumentLockMode currentMode)
        {
            Document = document;
            CurrentMode = currentMode;
        }

        public Document Document { get; }

        public DocumentLockMode CurrentMode { get; }
    }

    public partial class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName)
        {
            GlobalCommandName = globalCommandName;
        }

        public string GlobalCommandName { get; }
    }

    public partial class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public enum DocumentLockMode
    {
        None,
        NotLocked,
        Read,
        Write
    }

    /// <summary>A lock taken by Document.LockDocument; Dispose releases it.</summary>
    public partial class DocumentLock : IDisposable
    {
        private Document m_document;

        internal DocumentLock(Document document)
        {
            m_document = document;
        }

        public void Dispose()
        {
            if (m_document != null)
            {
                Document doc = m_document;
                m_document = null;
                doc.Unlock(this);
            }
        }
    }

    /// <summary>The document's transaction manager: the one of its database.</summary>
    public partial class TransactionManager : Autodesk.AutoCAD.DatabaseServices.TransactionManager
    {
        internal TransactionManager(Database database)
            : base(database)
        {
        }
    }

    public partial class Document
    {
        private readonly List<KeyValuePair<DocumentLock, DocumentLockMode>> m_locks =
            new List<KeyValuePair<DocumentLock, DocumentLockMode>>();

        internal Document(Database database)
        {
            Database = database;
            Editor = new Editor(this);
            TransactionManager = new TransactionManager(database);
        }

        public Database Database { get; }

        public Editor Editor { get; }

        public TransactionManager TransactionManager { get; }

        public Hashtable UserData { get; } = new Hashtable();

        /// <summary>Global name of the running command, "" when none.</summary>
        public string CommandInProgress { get; private set; } = string.Empty;

        // stand-in helper: what SendStringToExecute queued; the host example runs it as command lines.
        public Queue<string> PendingInput { get; } = new Queue<string>();

        public event CommandEventHandler CommandWillStart;

        public event CommandEventHandler CommandEnded;

        /// <summary>
        /// Nothing in this stub raises CommandCancelled; its helpers raise only CommandWillStart,
        /// CommandEnded and CommandFailed, where AutoCAD raises CommandCancelled when a command is
        /// cancelled.
        /// </summary>
        public event CommandEventHandler CommandCancelled;

        public event CommandEventHandler CommandFailed;

        public event EventHandler ImpliedSelectionChanged;

        /// <summary>
        /// This stub grants every lock and ignores both command names and promptIfFails, where
        /// AutoCAD can fail to take the lock and then throws.
        /// </summary>
        public DocumentLock LockDocument(DocumentLockMode lockMode, string globalCommandName, string localCommandName, bool promptIfFails)
        {
            var docLock = new DocumentLock(this);
            DocumentLockMode before = LockMode();
            m_locks.Add(new KeyValuePair<DocumentLock, DocumentLockMode>(docLock, lockMode));
            if (LockMode() != before)
            {
                Application.DocumentManager.RaiseLockModeChanged(this, LockMode());
            }
            return docLock;
        }

        public DocumentLockMode LockMode()
        {
            return m_locks.Count == 0 ? DocumentLockMode.NotLocked : m_locks.Max(l => l.Value);
        }

        internal void Unlock(DocumentLock docLock)
        {
            DocumentLockMode before = LockMode();
            m_locks.RemoveAll(l => l.Key == docLock);
            if (LockMode() != before)
            {
                Application.DocumentManager.RaiseLockModeChanged(this, LockMode());
            }
        }

        /// <summary>
        /// The activate, wrapUpInactiveDoc and echoCommand flags are ignored here and nothing is
        /// executed, where AutoCAD sends the string to the document's command line and uses the
        /// flags.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            PendingInput.Enqueue(command);
        }

        // stand-in helper
        public void RaiseCommandWillStart(string globalCommandName)
        {
            CommandInProgress = globalCommandName.ToUpperInvariant();
            CommandWillStart?.Invoke(this, new CommandEventArgs(CommandInProgress));
        }

        // stand-in helper
        public void RaiseCommandEnded(string globalCommandName)
        {
            EndCommand(CommandEnded, globalCommandName);
        }

        // stand-in helper
        public void RaiseCommandFailed(string globalCommandName)
        {
            EndCommand(CommandFailed, globalCommandName);
        }

        private void EndCommand(CommandEventHandler handler, string globalCommandName)
        {
            CommandInProgress = string.Empty;
            handler?.Invoke(this, new CommandEventArgs(globalCommandName.ToUpperInvariant()));
        }

        internal void RaiseImpliedSelectionChanged()
        {
            ImpliedSelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public partial class DocumentCollection : IEnumerable
    {
        private readonly List<Document> m_documents = new List<Document>();
        private Document m_active;

        internal DocumentCollection()
        {
        }

        public event DocumentCollectionEventHandler DocumentCreated;

        public event DocumentCollectionEventHandler DocumentActivated;

        public event DocumentCollectionEventHandler DocumentToBeDeactivated;

        public event DocumentCollectionEventHandler DocumentToBeDestroyed;

        public event DocumentLockModeChangedEventHandler DocumentLockModeChanged;

        public Document MdiActiveDocument
        {
            get { return m_active; }
            set
            {
                if (value == m_active)
                {
                    return;
                }
                if (m_active != null)
                {
                    DocumentToBeDeactivated?.Invoke(this, new DocumentCollectionEventArgs(m_active));
                }
                m_active = value;
                if (value != null)
                {
                    DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
                }
            }
        }

        public IEnumerator GetEnumerator()
        {
            return m_documents.ToList().GetEnumerator();
        }

        /// <summary>Opens the drawing, or activates it when it is open already.</summary>
        public Document AppContextOpenDocument(string fileName)
        {
            Document open = m_documents.FirstOrDefault(d => string.Equals(d.Database.Filename, fileName, StringComparison.OrdinalIgnoreCase));
            if (open != null)
            {
                MdiActiveDocument = open;
                return open;
            }
            return Add(fileName);
        }

        // stand-in helper: a new document with an empty drawing, made the active one.
        public Document Add(string fileName)
        {
            var database = new Database();
            database.SetFilename(fileName);
            var doc = new Document(database);
            m_documents.Add(doc);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            MdiActiveDocument = doc;
            return doc;
        }

        // stand-in helper: closes the drawing without saving; the newest other one becomes the active one.
        public void CloseAndDiscard(Document doc)
        {
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            m_documents.Remove(doc);
            if (doc == m_active)
            {
                m_active = null;
                MdiActiveDocument = m_documents.LastOrDefault();
            }
        }

        internal void RaiseLockModeChanged(Document doc, DocumentLockMode currentMode)
        {
            DocumentLockModeChanged?.Invoke(this, new DocumentLockModeChangedEventArgs(doc, currentMode));
        }
    }

    public static partial class Application
    {
        private static readonly List<KeyValuePair<RXClass, ContextMenuExtension>> s_contextMenus =
            new List<KeyValuePair<RXClass, ContextMenuExtension>>();

        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        public static event SystemVariableChangedEventHandler SystemVariableChanged;

        public static object GetSystemVariable(string name)
        {
            return Core.Application.GetSystemVariable(name);
        }

        internal static void RaiseSystemVariableChanged(string name)
        {
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name));
        }

        public static void AddObjectContextMenuExtension(RXClass runtimeClass, ContextMenuExtension e)
        {
            s_contextMenus.Add(new KeyValuePair<RXClass, ContextMenuExtension>(runtimeClass, e));
        }

        public static void RemoveObjectContextMenuExtension(RXClass runtimeClass, ContextMenuExtension e)
        {
            s_contextMenus.RemoveAll(m => m.Key == runtimeClass && m.Value == e);
        }

        // stand-in helper: the extensions registered for the class or one of its bases, in order of registration.
        public static IEnumerable<ContextMenuExtension> GetObjectContextMenuExtensions(RXClass runtimeClass)
        {
            return s_contextMenus.Where(m => runtimeClass.IsDerivedFrom(m.Key)).Select(m => m.Value).ToList();
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static partial class Application
    {
        private static readonly Dictionary<string, object> s_systemVariables =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "COLORTHEME", (short)0 },
                { "GRIPSIZE", (short)5 },
                { "WSCURRENT", "Drafting" },
                { "LIGHTGLYPHDISPLAY", (short)1 },
                { "TPSTATE", (short)0 },
            };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static Window MainWindow { get; } = new Window();

        public static event EventHandler QuitWillStart;

        /// <summary>A system variable's value; null for one this stand-in does not know.</summary>
        public static object GetSystemVariable(string name)
        {
            // CMDNAMES gives only the one command last started through RaiseCommandWillStart, with
            // no transparent commands in it as AutoCAD would list them.
            if (string.Equals(name, "CMDNAMES", StringComparison.OrdinalIgnoreCase))
            {
                return DocumentManager.MdiActiveDocument?.CommandInProgress ?? string.Empty;
            }
            // AutoCAD throws for a system variable name it does not know, where this stub returns
            // null.
            return s_systemVariables.TryGetValue(name, out object value) ? value : null;
        }

        // stand-in helper
        public static void SetSystemVariable(string name, object value)
        {
            // Any value is stored without checking its type, range or whether the variable is
            // read-only, all of which AutoCAD checks before it sets a system variable.
            s_systemVariables[name] = value;
            Autodesk.AutoCAD.ApplicationServices.Application.RaiseSystemVariableChanged(name.ToUpperInvariant());
        }

        // stand-in helper: the host is about to quit.
        public static void RaiseQuitWillStart()
        {
            QuitWillStart?.Invoke(null, EventArgs.Empty);
        }
    }
}
