using SnippetEngine.Snippets;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SnippetEngine.Snippets
{
    /// <summary>
    /// All Snippets have to inherit this ckass.
    /// </summary>
    public abstract class CompilerSnippetClass
    {
        /// <summary>
        /// Stores a resource and returns the ID that instructions use to refer to it.
        /// </summary>
        public delegate int SafeRessource(object Res);

        /// <summary>
        /// Can be used to detect undefined snippets
        /// </summary>
        public long Id;

        /// <summary>
        /// Each snippet has an self-referenced Guid. This is used to detect the snippet type,
        /// to know how to read the snippet-secret-data. Each snippet has this secret data and 
        /// each snippet can determine the type, how to read the secret data without this additional info.
        /// But: the additional data source is cleaner.
        /// </summary>
        public virtual Guid Kennung { get; }

        /// <summary>
        /// stores all plugs. know each snippet, which plugs it has, to do the linkage before running the machine.
        /// </summary>
        private List<Plugs> _plugs = new List<Plugs>();

        /// <summary>
        /// Every plug gets its owner set here, which MakeConnection relies on for connectedClass.
        /// </summary>
        protected void AddPlug(Plugs plug)
        {
            plug.setOwner(this);
            _plugs.Add(plug);
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the plug list.
        /// </summary>
        public Plugs[] getPlugs() => _plugs.ToArray();
        /// <summary>
        /// Plug IDs are not unique; several plugs can share one ID.
        /// </summary>
        public Plugs[] getPlugs(int id) => _plugs.Where(a => a.ID == id).ToArray();

        /// <summary>
        /// Read secret snippetdata
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public abstract bool ReadFromSnippet(byte[] data);

        /// <summary>
        /// Must run before MakeConnection, because it sets connectedWireEnd, which MakeConnection
        /// looks up.
        /// </summary>
        public void SimplifyConnection(CWireNodeSnippet.findSnippetID callback)
        {
            EachPlug(s => s.SimplifyConnection(callback));
        }

        /// <summary>
        /// Resolves each plug's wire end to the plug at the other side; the first unresolved plug
        /// throws once all plugs are tried.
        /// </summary>
        public void MakeConnection(Plugs.findSnippetDelegate callback)
        {
            EachPlug(s => s.MakeConnection(callback));
        }

        /// <summary>
        /// Every plug is tried, so an open plug does not leave the others unresolved; the first
        /// failure is thrown afterwards.
        /// </summary>
        private void EachPlug(Action<Plugs> step)
        {
            SnippetCompilationException first = null;
            foreach (Plugs s in _plugs)
                try { step(s); }
                catch (SnippetCompilationException e) { first = first ?? e; }
            if (first != null) throw first;
        }

        /// <summary>
        /// Check the snippet, to know, if it could write some instructions.
        /// </summary>
        /// <param name="Informations">There could be some information to set the main function and others functions.</param>
        /// <returns></returns>
        public abstract bool Prepare(out string[]Informations);

        /// <summary>
        /// Writes Instructions to the code-segment
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        public abstract bool WriteInstructions(List<SnippetExecutionInstruction> Code, SafeRessource safeRessource);
    }



}
