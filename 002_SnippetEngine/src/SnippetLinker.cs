/*
 * Collects compiled sheets and writes them as one project file that SnippetExecutable reads.
 * Sheets are bound one by one, and the first one marked as main sheet becomes the entry point.
 * BindRessourceBlock then closes the list, merges the resources of all sheets into one global
 * table and records where each sheet resource landed. LinkProject runs that binding step if it has
 * not happened yet. It then writes the header, resource table, allocation entries and the code of
 * every sheet in binding order.
 */
using SnippetEngine.Snippets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SnippetEngine
{
    [Serializable]
    public class SnippetLinkerException : Exception
    {

        protected SnippetLinkerException(
         System.Runtime.Serialization.SerializationInfo info,
         System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
        public SnippetLinkerException() { }
        public SnippetLinkerException(string message) : base(message) { }
        public SnippetLinkerException(string message, Exception inner) : base(message, inner) { }
    }
    public class SnippetLinker
    {
        /// <summary>
        /// Also serves as the lock object; a sheet's index here becomes its SnipId in the file.
        /// </summary>
        List<ExecutableByteCode> Bins = new List<ExecutableByteCode>();
        /// <summary>
        /// Index in Bins of the main sheet, null until one is bound.
        /// </summary>
        int? MainPageId = null;
        public bool hasMainPage { get { return MainPageId != null; } }
        /// <summary>
        /// Set and tested under the lock on Bins, so no sheet is added once the resources are being
        /// bound.
        /// </summary>
        volatile bool _closed = false;
        public bool Closed
        {
            get { return _closed; }
        }

        /// <summary>
        /// Throws once the resources are bound. Returns false without adding the sheet when it is a
        /// second main sheet, and the first main sheet keeps its place.
        /// </summary>
        public bool BindExecutableByteCode(ExecutableByteCode exc)
        {
            lock (Bins)
            {
                if (_closed) throw new SnippetLinkerException("Die Daten-Liste des Linkers ist bereits abgeschlossen. Es können keine neuen Daten eingebunden werden.");
                if (exc.isMainSheet)
                {
                    if (MainPageId.HasValue) return false;
                    // Bins.Count before the Add is the index the sheet is about to get.
                    MainPageId = Bins.Count;
                }
                Bins.Add(exc);

            }
            return true;
        }
        public bool BindExecutableByteCode(Stream m)
        {
            ExecutableByteCode exc = new ExecutableByteCode(m);
            return BindExecutableByteCode(exc);
        }
        public bool BindExecutableByteCode(byte[] b)
        {
            // The sheet is built from the stream before the MemoryStream is disposed.
            using (MemoryStream m = new MemoryStream(b))
                return BindExecutableByteCode(m);

        }
        List<SnippetExecutable.ResAllocInfo> Allocs;
        List<object> GlobalRessources;
        /// <summary>
        /// Equal resources are stored once: an object that Equals an existing entry gets that
        /// entry's index; otherwise it is appended. Lookup is linear in the table size.
        /// </summary>
        private uint addGlobalRessource(object o)
        {
            if (GlobalRessources.Contains(o)) return (uint)GlobalRessources.IndexOf(o);
            GlobalRessources.Add(o);
            return (uint)(GlobalRessources.Count - 1);
        }
        /// <summary>
        /// Sammelt die Ressourcen der einzelnen Datenpakete
        /// </summary>
        /// <returns>true bei Erfolg, alle Daten werden gesammelt, aus allen Ressourceaufrufen werden globale generiert</returns>
        public bool BindRessourceBlock()
        {
            // A second call throws, because the tables already exist.
            if (Allocs != null || GlobalRessources != null) throw new SnippetLinkerException("Die Daten im Linker wurden bereits gebunden.");
            // Closing under the lock means a concurrent BindExecutableByteCode either finishes
            // first or sees the closed flag and throws.
            lock (Bins) _closed = true;
            GlobalRessources = new List<object>();
            Allocs = new List<SnippetExecutable.ResAllocInfo>();
            // Sheet 0 with resources [A, B] and sheet 1 with [B, C] give the global table [A, B,
            // C] and entries (0,0→0), (0,1→1), (1,0→1), (1,1→2).
            for (ushort l = 0; l < Bins.Count(); l++)
            {
                for (ushort j = 0; j < Bins[l].RessourceCount; j++)
                {
                    var globalIndex = addGlobalRessource(Bins[l].getRessource(j));
                    Allocs.Add(new SnippetExecutable.ResAllocInfo() { globalId = globalIndex, PrivId = j, SnipId = l });
                }
            }
            return true;
        }
        private bool _LinkProject(BinaryWriter bw)
        {
            // Checked before anything is written, so a project without a main sheet leaves the
            // output empty.
            if (!hasMainPage) throw new SnippetLinkerException("Ohne eine Hauptseite, kann das Projekt nicht gelinkt werden!");
            // The layout must match SnippetExecutable.LoadExecutableData field by field; the
            // signature is written whole and read back in two parts.
            bw.Write(SnippetExecutable.SnipExecSig.ToCharArray());
            bw.Write(SnippetExecutable.SnipExecMinVersion);
            bw.Write(DateTime.Now.Ticks);
            // Fills the run-once flag slot, which the loader reads and ignores.
            bw.Write(false);
            // MainPageId cannot be null here because hasMainPage was checked above.
            bw.Write((int)MainPageId);
            // res
            bw.Write(".Res".ToCharArray());
            bw.Write(GlobalRessources.Count);
            for (int l = 0; l < GlobalRessources.Count(); l++)
            {
                ExecutableByteCode.WriteRessource(bw, GlobalRessources[l]);
            }
            // realloc
            bw.Write(".Alloc".ToCharArray());
            bw.Write(Allocs.Count);
            for (int l = 0; l < Allocs.Count(); l++)
            {
                // Written as ushort, uint, ushort; the reader expects exactly these sizes in this
                // order.
                bw.Write(Allocs[l].SnipId);
                bw.Write(Allocs[l].globalId);
                bw.Write(Allocs[l].PrivId);
            }
            // code
            bw.Write(".Code".ToCharArray());
            bw.Write(Bins.Count);
            // Sheets are written in binding order, so each position matches the SnipId in the
            // allocation entries.
            for (int l = 0; l < Bins.Count(); l++)
            {
                // title
                bw.Write(Bins[l].Title);
                Bins[l].SaveCodeSegment(bw);
            }
            return true;
        }
        public bool LinkProject(BinaryWriter bw)
        {
            // Closed is set only by BindRessourceBlock, so a closed linker already has its tables
            // and later links reuse them.
            if (!Closed) BindRessourceBlock();
            return _LinkProject(bw);
        }
        public bool LinkProject(Stream m)
        {
            // Disposing the writer also closes the given stream.
            using (var bw = new BinaryWriter(m))
                return LinkProject(bw);
        }
        public bool LinkProject(string FileName)
        {
            // FileMode.Create overwrites an existing file.
            using (var fs = new FileStream(FileName, FileMode.Create, System.IO.FileAccess.Write))
                using (var bw = new BinaryWriter(fs))
                    return LinkProject(bw);
        }
        public bool LinkProject(System.IO.FileInfo file)
        {
            using (var fs = file.Create())
                using (var bw = new System.IO.BinaryWriter(fs))
                    return LinkProject(bw);
        }
    }
}
