/*
 * Turns a serialized snippet sheet into an ExecutableByteCode in fixed stages: it reads the sheet,
 * normalizes its wires, connects snippet plugs, lets each snippet prepare its data, and writes the
 * instruction stream from the start snippet. Every stage reports progress and problems through the
 * CompilationLogEntry callback. The position argument carries a reason text, a snippet id or count
 * (-1 when none applies) and an error type. Connection and preparation results are combined into
 * an error flag and a critical flag. Only a critical error aborts with null; other errors are
 * logged and compilation goes on.
 */
using SnippetEngine.Snippets;
using System;
using System.Collections.Generic;
using System.Linq;
namespace SnippetEngine
{
    public static class SnippetCompilerEngine
    {
        /// <summary>
        /// Returns null after a critical connection or preparation error; exceptions from reading,
        /// normalizing or CompileIt, such as the missing start point, reach the caller unhandled.
        /// </summary>
        public static ExecutableByteCode CompileSnippSheet(byte[] data, CompilationLogEntry callback)
        {
            bool critical = false;
            bool ret = true;
            // The size is given in whole kilobytes by integer division, so a 1500-byte sheet is
            // reported as 1.
            callback("Lese Datenstruktur " + (data.Count() / 1024).ToString() + " kBytes...",
                new CompilationErrorPosition("start SnippSheet compilation...", -1, CompilationErrorPosition.CompilationErrorType.NoError));
            bool mainsheet; string title;
            // mainsheet and title are kept here and copied onto the finished ExecutableByteCode at
            // the end.
            CompilerSnippetClass[] snippets = SnippSheetReader.ReadSnippSheet(data, out mainsheet, out title);
            callback("Datenstruktur gelesen " + snippets.Count().ToString() + " Strukturen eingelesen.",
                new CompilationErrorPosition("SnippSheet read...", -1, CompilationErrorPosition.CompilationErrorType.NoError));
            callback("Normalisieren...",
                new CompilationErrorPosition("SnippSheet normalize...", -1, CompilationErrorPosition.CompilationErrorType.NoError));
            int count = snippets.Count();
            // NormalizeWires may drop structures, and the count taken before it lets the next
            // message report how many: 40 read and 35 left reports 5.
            snippets = SnippSheetReader.NormalizeWires(snippets, callback);
            callback("Es konnten " + (count - snippets.Count()).ToString() + " Strukturen entfernt werden.",
                new CompilationErrorPosition("SnippSheet normalize removes", count - snippets.Count(), CompilationErrorPosition.CompilationErrorType.NoError));
            callback("Verbinde Strukturen",
                new CompilationErrorPosition("SnippSheetClasses connect...", -1, CompilationErrorPosition.CompilationErrorType.NoError));
            bool crit;
            // ret collects any error, critical only the critical ones. Connections must exist before
            // Prepare runs on each snippet.
            ret &= MakeConnection(snippets, callback, out crit);
            critical = critical || crit;
            callback("Bereite Daten vor...",
                new CompilationErrorPosition("prefetch", -1, CompilationErrorPosition.CompilationErrorType.NoError));
            ret &= PrefetchData(snippets, out crit,callback);
            critical = critical || crit;
            // Both helpers set critical only together with a false result, so these two branches
            // split plain errors (logged, compilation continues) from critical ones (compilation
            // stops).
            if (!ret && !critical) callback("Es traten Fehler bei der Bearbeitung auf!", new CompilationErrorPosition("errors", -1,
                CompilationErrorPosition.CompilationErrorType.NoError));
            else if (!ret & critical)
            {
                callback("Es traten schwerwiegende Fehler bei der Bearbeitung auf! Kompilieren abgebrochen.", new CompilationErrorPosition("fatal errors", -1,
                CompilationErrorPosition.CompilationErrorType.IllegalSnippSheet));
                return null; // Kompilierung abbrechen.
            }

            // Jetzt kommt die große Stunde des Compilierens!
            // wir schreiben uns einen grossen (linearen) Befehlsstream zusammen (scheiß Pointer!)
            // anfang: Startpunkt!
            callback("Schreibe ByteCode",
                new CompilationErrorPosition("compile", -1, CompilationErrorPosition.CompilationErrorType.NoError));
            object[] ressources;
            // CompileIt fills ressources with every object the snippets handed over while writing
            // instructions, and the instructions refer to them by index.
            SnippetExecutionInstruction[] instructions = CompileIt(snippets, callback,out ressources);
            callback("ByteCode erzeugt...",
                new CompilationErrorPosition("compile done", -1, CompilationErrorPosition.CompilationErrorType.NoError));
            ExecutableByteCode byteCode = new ExecutableByteCode(instructions, ressources);
            byteCode.Title = title;
            if (mainsheet)
                byteCode.setMainSheet();
            return byteCode;

        }

        /// <summary>
        /// Die Daten aller Snippets sammeln.
        /// </summary>
        /// <param name="snippets"></param>
        /// <param name="critical"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public static bool PrefetchData(CompilerSnippetClass[] snippets,out bool critical ,CompilationLogEntry callback)
        {
            bool rtn = true;
            critical = false;
            // Every snippet is prepared even after an earlier failure, so all messages come out in
            // one run; rtn ends false if any Prepare returned false or threw.
            foreach (CompilerSnippetClass c in snippets)
            {
                try
                {
                    string[] errors;
                    rtn &= c.Prepare(out errors);
                    // Messages from Prepare are logged with the NoError type and the snippet's Id
                    // as position, whether or not Prepare succeeded.
                    if (errors.Count() > 0)
                        foreach (var l in errors)
                            callback(l, new CompilationErrorPosition("prefetching", c.Id, CompilationErrorPosition.CompilationErrorType.NoError));
                }
                catch (SnippetCompilationException e)
                {
                    // Only SnippetCompilationException is caught and marks the run critical; any
                    // other exception leaves this method.
                    callback(e.Message, e.ErrorPosition);
                    critical = true;
                    rtn = false;
                }
            }
            return rtn;
        }
        /// <summary>
        /// Throws when no CStartSnippet exists; with several, the first in array order is used as
        /// the point where instruction writing begins.
        /// </summary>
        public static SnippetExecutionInstruction[] CompileIt(CompilerSnippetClass[] snippets, CompilationLogEntry callback,out object[] data)
        {
            List<object> _data = new List<object>();
            if (!snippets.Any(cc => cc is CStartSnippet))
                throw new SnippetCompilationException("Kein Startpunkt gefunden!", new CompilationErrorPosition
                    ("no entry point", -1, CompilationErrorPosition.CompilationErrorType.IllegalSnippSheet));
            CompilerSnippetClass _startpoint = snippets.First(cc => cc is CStartSnippet);
            List<SnippetExecutionInstruction> execlist = new List<SnippetExecutionInstruction>(); //exec. Liste mit ByteCode
            // The callback stores each handed-over object and returns its index in the resource
            // list: the first object gets 0, the second 1, and so on. There is no duplicate check,
            // so an object handed over twice gets two indices.
            _startpoint.WriteInstructions(execlist, ob =>
            {
                _data.Add(ob);
                return _data.Count() - 1;
            });
            data = _data.ToArray();
            // jetzt finden wir noch alle doppelten Bezeichner heraus
            List<string> allvars = new List<string>();
            // Only ExpressionClass resources are scanned for variable names, and this check only
            // emits hints; it never fails compilation.
            foreach (object o in data)
            {
                if (o is ExpressionClass)
                {
                    var ec = o as ExpressionClass;
                    var evars = ExpressionCompiler.extractVariables(ec, ExpressionCompiler.ExtractVariablesScope.all);
                    for (int l = 0; l < evars.Length; l++)
                    {
                        var s = evars[l];
                        // A hint is issued when a name matches an earlier one only when case is
                        // ignored: after "Count", the name "count" triggers it, while a second
                        // "Count" does not because that exact spelling is already listed.
                        if (allvars.Any(ss => ss.ToLower() == s.ToLower())
                            && !allvars.Contains(s))
                            callback("Variablen unterscheiden sich in ihrer Groß-/Kleinschreibung! Abweichung gewollt? " + s,
                                new CompilationErrorPosition("case sensivity", -1, CompilationErrorPosition.CompilationErrorType.CompilationHints));
                        // Every spelling is recorded, repeats included, so any spelling seen
                        // before counts as an exact match for later names.
                        allvars.Add(s);
                    }
                }
            }
            return execlist.ToArray(); // das ist unser ByteCode!
        }
        /// <summary>
        /// Returns false on any connection error and sets critical_errors only when two inbox or
        /// two outbox plugs were joined; a critical error also forces false.
        /// </summary>
        private static bool MakeConnection(CompilerSnippetClass[] snippets,CompilationLogEntry callback,out bool critical_errors)
        {
            bool crit = false;
            bool rtn = true;
            // Plugs of all snippets, wire nodes included, are gathered first so any snippet can
            // resolve a wire id to a plug on any other snippet.
            List<Plugs> plugs = new List<Plugs>();
            foreach(CompilerSnippetClass l in snippets)
            {
                plugs.AddRange(l.getPlugs());
            }
            foreach(CompilerSnippetClass l in snippets)
            {
                // Wire nodes are not asked to connect themselves; their plugs take part only
                // through the list above.
                if (!(l is CWireNodeSnippet))
                try
                {
                        l.MakeConnection(p =>
                        {
                            // Resolver: the first plug carrying the requested wire id, or null
                            // when no plug has it.
                            if (plugs.Any(pp => pp.WireID == p)) return plugs.First(pp => pp.WireID == p);
                            return null;
                        });
                }
                catch(SnippetCompilationException e)
                {
                    // The callback may be null here, in which case errors are only counted, not
                    // reported.
                    if (callback != null) callback(e.Message, e.ErrorPosition);
                        // Criticality is decided by comparing the reason text, so only these two
                        // exact strings count as critical.
                        if (e.ErrorPosition.Raison == "Two inbox plugs are connected" || e.ErrorPosition.Raison == "Two outbox plugs are connected")
                            crit = true;
                        else rtn = false;
                    }
                }
            critical_errors = crit;
            if (crit) rtn = false;
            return rtn;
        }
    }
}
