/*
 * Loads a linked project file and makes its sheets runnable. Loading parses, in order, a
 * signature, a format revision, a timestamp, an ignored flag, the main sheet index, a global
 * resource table, allocation entries and one titled code segment per sheet. ReAllocRessources uses
 * the allocation entries to rebuild each sheet's own resource list from the global table, and
 * BindExecutable turns every sheet into an ExecutableByteCode. Each constructor runs these three
 * steps in that order, since each step needs the fields filled by the one before. Execution starts
 * at the main sheet, which can reach other sheets by title through RequireData.
 */
using SnippetEngine.Snippets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SnippetEngine
{
    [Serializable]
    public class SnippetExecutableException : Exception
    {

        protected SnippetExecutableException(
         System.Runtime.Serialization.SerializationInfo info,
         System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
        public SnippetExecutableException() { }
        public SnippetExecutableException(string message) : base(message) { }
        public SnippetExecutableException(string message, Exception inner) : base(message, inner) { }
    }
    public class SnippetExecutable
    {
        /// <summary>
        /// SnippetLinker writes this whole; the reader checks all characters but the last two as
        /// the signature and the last two as the format version.
        /// </summary>
        internal const string SnipExecSig = "secp/pe/01";
        /// <summary>
        /// Also written as the file's revision; a file whose revision is higher than this value is
        /// refused on loading.
        /// </summary>
        internal const short SnipExecMinVersion = 1;
        /// <summary>
        /// One allocation entry: SnipId is the sheet's position in the code block, PrivId the
        /// resource index inside that sheet, and globalId the index in the global resource table.
        /// </summary>
        internal class ResAllocInfo
        {
            public ushort SnipId; public ushort PrivId;
            public uint globalId;
        }
        ResAllocInfo[] _allocs;
        object[] _globalRessources;
        /// <summary>
        /// Index into Bindings of the sheet that Execute starts.
        /// </summary>
        int MainPage;
        BindPackage[] Bindings;

        public DateTime CompilationDate { get; private set; }
        /// <summary>
        /// Throws SnippetExecutableException on a bad marker, too high a revision or an
        /// out-of-range main sheet. The field order must stay identical to
        /// SnippetLinker._LinkProject, which writes it.
        /// </summary>
        private bool LoadExecutableData(BinaryReader br)
        {
            // Signatur
            var marker = br.ReadChars(SnipExecSig.Length-2);
            // A file with the right prefix but different last two characters passes here and fails
            // at the next check with the format-version message.
            if (new string(marker) != SnipExecSig.Substring(0, SnipExecSig.Length - 2))
                throw new SnippetExecutableException("Fehler beim Laden der Datei!\nKeine gültige Datei-Signatur einer SnippetExecutable. Signatur: " + new string(marker));
            marker = br.ReadChars(2);
            if (new string(marker) != SnipExecSig.Substring(SnipExecSig.Length - 2))
                throw new SnippetExecutableException("Fehler beim Laden der Datei!\n Ungültige Formatversion.");

            // SnipEngineVersion

            var fileVersion = br.ReadInt16();
            if (fileVersion > SnipExecMinVersion)
                throw new SnippetExecutableException("Fehler beim Laden der Datei!\n Ungültige Formatrevision. " + fileVersion.ToString() + ">" + SnipExecMinVersion.ToString());
            // Zeitstempel
            long timeticks = br.ReadInt64();
            // Rebuilt from raw ticks, which the linker takes from DateTime.Now, so this is the
            // linking time, without a time-zone kind.
            CompilationDate = new DateTime(timeticks);
            // if is runonce, is ignored by SnippetExecutable!
            br.ReadBoolean();
            // Mainpage
            MainPage = br.ReadInt32();

            // Ressourcen laden
            List<object> ressources_global = new List<object>(); // Ressource[]
            // Each block starts with a literal marker read as characters, followed by an Int32
            // count.
            marker = br.ReadChars(".Res".Length);
            if (new string(marker) != ".Res")
                throw new SnippetExecutableException("Ressourcenblock konnte nicht in der Datei gefunden werden. Die Datei scheint beschädigt zu sein.");
            var rescount = br.ReadInt32();
            for (int l =0; l < rescount; l++)
            {
                // Ressourcen lesen
                var res = ExecutableByteCode.ReadRessource(br);
                ressources_global.Add(res);

            }
            // Localisierungs-Block
            List<ResAllocInfo> ResAllocs = new List<ResAllocInfo>();
            marker = br.ReadChars(".Alloc".Length);
            if (new string(marker) != ".Alloc")
                throw new SnippetExecutableException("(Re-)Allocationblock konnte nicht in der Datei gefunden werden. Die Datei scheint beschädigt zu sein.");
            rescount = br.ReadInt32();
            for (int l = 0; l < rescount; l++)
            {
                // Allokationsinfo lesen
                var res = new ResAllocInfo();
                // The read order SnipId, globalId, PrivId follows the linker's write order, not
                // the field order of ResAllocInfo.
                res.SnipId = br.ReadUInt16();
                res.globalId = br.ReadUInt32();
                res.PrivId = br.ReadUInt16();
                ResAllocs.Add(res);
            }
            // Codesegment laden!
            marker = br.ReadChars(".Code".Length);
            if (new string(marker) != ".Code")
                throw new SnippetExecutableException("Codesegment konnte nicht in der Datei gefunden werden. Die Datei scheint beschädigt zu sein.");
            rescount = br.ReadInt32();
            var bindings = new List<BindPackage>();
            for (int l = 0; l < rescount; l++)
            {
                var binding = new BindPackage();
                // Sheets are stored in the order they were bound in the linker, so a sheet's
                // position here is the SnipId used by the allocation entries.
                string title = br.ReadString();
                SnippetExecutionInstruction[] codesegment = ExecutableByteCode.LoadCodeSegment(br);
                binding.Code = codesegment;
                binding.Title = title;
                bindings.Add(binding);
            }
            Bindings = bindings.ToArray();
            // Checked only after all sheets are read, because the valid range depends on their
            // count; with three sheets only 0 to 2 is accepted.
            if (MainPage < 0 || MainPage >= Bindings.Length)
                throw new SnippetExecutableException("Ungültige Hauptseite! Die Datei scheint beschädigt zu sein.");
            _allocs = ResAllocs.ToArray();
            _globalRessources = ressources_global.ToArray();
            return true;
        }
        private bool LoadExecutableData(System.IO.Stream s)
        {
            // Disposing the BinaryReader also closes the stream passed in, so the caller's stream
            // cannot be used after construction.
            using (var br = new System.IO.BinaryReader(s))
                return LoadExecutableData(br);
        }
        private bool LoadExecutableData(string Filename)
        {
            using (var fs = new FileStream(Filename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                using (var br = new System.IO.BinaryReader(fs))
                    return LoadExecutableData(br);
        }
        private bool LoadExecutableData(System.IO.FileInfo file)
        {
            using (var fs = file.OpenRead())
                using (var br = new BinaryReader(fs))
                    return LoadExecutableData(br);
        }

        /// <summary>
        /// For sheet l, its allocation entries are sorted by PrivId and must be exactly 0, 1, 2…
        /// without gaps or repeats, so list position equals PrivId. Entries (PrivId 1 → global 4)
        /// and (PrivId 0 → global 2) give [resource 2, resource 4]; entries 0 and 2 alone fail at
        /// position 1.
        /// </summary>
        private bool ReAllocRessources()
        {
            for (int l = 0; l< Bindings.Count(); l++)
            {
                var resprov = new List<ResLink>();
                resprov.AddRange(_allocs.Where(a => a.SnipId == l).Select(a => new ResLink(a.globalId, a.PrivId)));
                // Both ids are promoted to int before subtracting, so the comparison cannot
                // overflow.
                resprov.Sort((a, b) => a.privId - b.privId);
                for (int j = 0; j < resprov.Count; j++)
                {
                    if (resprov[j].privId != j) throw new SnippetExecutableException("Ungültige Realloc-Informationen!");
                    // A global index past the end of the table is rejected with the exception
                    // instead of an index error.
                    if (resprov[j].globalId >= (uint)_globalRessources.Length) throw new SnippetExecutableException("Ungültige Realloc-Informationen!");
                    var resource = _globalRessources[(int)resprov[j].globalId];
                    Bindings[l].ressources.Add(resource);
                }
            }
            return true;
        }
        private bool BindExecutable()
        {
            // Each iteration touches only its own BindPackage, so sheets are built in parallel.
            // The call returns after all are done, and an exception in one surfaces wrapped in an
            // AggregateException.
            Parallel.ForEach(Bindings, a =>
            {
                a.Exe = new ExecutableByteCode(a.Code, a.ressources.ToArray());
                a.Exe.Title = a.Title;
            });
            return true;
        }
        /// <summary>
        /// Holds one sheet across the loading steps: code and title from LoadExecutableData,
        /// resources from ReAllocRessources, and the finished ExecutableByteCode from
        /// BindExecutable.
        /// </summary>
        private class BindPackage
        {
            public List<object> ressources = new List<object>();
            public SnippetExecutionInstruction[] Code;
            public ExecutableByteCode Exe;
            public string Title;
        }
        struct ResLink
        {
            public ResLink(uint _globalId, ushort _privId)
            {
                globalId = _globalId;
                privId = _privId;
            }
            public uint globalId;
            public ushort privId;
        }
        /// <summary>
        /// The boolean results are not checked; loading problems reach the caller as exceptions.
        /// </summary>
        public SnippetExecutable(string file)
        {
            LoadExecutableData(file);
            ReAllocRessources();
            BindExecutable();
        }
        public SnippetExecutable(Stream s)
        {
            LoadExecutableData(s); ReAllocRessources(); BindExecutable();
        }
        public SnippetExecutable(System.IO.FileInfo file)
        {
            LoadExecutableData(file);
            ReAllocRessources();
            BindExecutable();
        }
        /// <summary>
        /// A name of the form "sh:Title" returns the ExecutableByteCode of the sheet with that
        /// exact, case-sensitive title, the first one if titles repeat; every other name gives
        /// null. For example, "sh:Intro" looks up the title "Intro".
        /// </summary>
        public object RequireData(string name)
        {
            if (name.StartsWith("sh:"))
            {
                string _name = name.Substring(3);
                if (Bindings.Any(a => a.Exe.Title == _name))
                    return Bindings.First(a => a.Exe.Title == _name).Exe;
            }
            return null;
        }
        public void Execute(ExecutableByteCode.OutputDelegate output)
        {
            // RequireData is passed along so the running sheet can obtain other sheets of the
            // project by title.
            Bindings[MainPage].Exe.Execute(output,RequireData);
        }
    }
}
