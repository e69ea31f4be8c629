using SnippetEngine.Snippets;
using System;
using System.Linq;

namespace SnippetEngine.Snippets
{
    /// <summary>
    /// A connection point on a block. Its wire is first reduced to a far end (SimplifyConnection)
    /// and then bound to the plug there (MakeConnection).
    /// </summary>
    public class Plugs
    {
        public delegate Plugs findSnippetDelegate(long WireID);

        /// <summary>
        /// Flags may be combined, e.g. Inbox|Multi on message in-ports.
        /// </summary>
        [Flags]
        public enum PlugboxType
        {
            pt_undefined = 0,
            pt_Inbox = 1,
            pt_Outbox = 2,
            pt_Multi = 4
        }

        /// <summary>
        /// Each snippet can have multiple plugs, to incoming and outgoing wires.
        /// </summary>
        private byte _ID;

        /// <summary>
        /// PlugType can be Input and/or allow multiple connections.
        /// </summary>
        private PlugboxType _plugboxType;

        /// <summary>
        /// stores the owner object. simpler then  always call the owner by entering an list
        /// </summary>
        public CompilerSnippetClass Owner { get; private set; }

        public byte ID => _ID;

        public PlugboxType plugboxType => _plugboxType;

        /// <summary>
        /// WireID stores the id on the row of data. Used often to get some more information an wire-connection
        /// </summary>
        public long WireID { get; set; }

        public void setOwner(CompilerSnippetClass owner) => Owner = owner;

        public CompilerSnippetClass connectedClass { get; private set; }  // Next function
        public Plugs connectedPlug { get; private set; }                   // and the next function's plug
        public long connectedWireEnd { get; private set; }                 // the connected end of the wire 

        /// <summary>
        /// Create a new Plug for a snippet.
        /// </summary>
        /// <param name="id">Think the first plug have the id 0 (return), the second one the id 1 (setq) or something.</param>
        /// <param name="wireID">The ID of the Wire stored in the snippet-file</param>
        /// <param name="plugboxType">what kind of plug is it?</param>
        public Plugs(byte id, long wireID, PlugboxType plugboxType)
        {
            _ID = id;
            WireID = wireID;
            _plugboxType = plugboxType;
        }

        /// <summary>
        /// Lets the wire determine how to walk the wire to the next node.
        /// if an wire-connector is an end (PlugStart, PlugEnd or Connector), so the wire could not be a normal cable
        /// </summary>
        /// <param name="callback">Get back the Wire-Sticks.</param>
        /// <returns></returns>
        public bool SimplifyConnection(CWireNodeSnippet.findSnippetID callback)
        {
            // If it is an end-node, it have only one connection
            CWireNodeSnippet Wire = callback(WireID);
            // A missing wire is reported with the plug ID, not the block ID, as its position.
            if (Wire == null)
                throw new SnippetCompilationException("Die Verbindung zum nächsten Snippet konnte nicht aufgelöst werden!\n WireID " + WireID.ToString() + " wurde nicht gefunden.", new CompilationErrorPosition("WireID not found.", ID, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));

            // Exactly one side of the wire node must be -1; the other side is the far end to
            // follow.
            if (Wire.left != -1 && Wire.right == -1)
                this.connectedWireEnd = Wire.left;
            else if (Wire.left == -1 && Wire.right != -1)
                this.connectedWireEnd = Wire.right;
            else
                throw new SnippetCompilationException("Die Verbindung zum nächsten Snippet konnte nicht aufgelöst werden!\n Das eingesteckte Stecker ist ein Verbindungsstück und kein Ende.", new CompilationErrorPosition("WireNode isn't start or end of a wire.", WireID, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));

            if (Wire == null)
                throw new SnippetCompilationException("Die Verbindung zum nächsten Snippet konnte nicht aufgelöst werden!\n Die Verbindung endet im Nichts.", new CompilationErrorPosition("Wire leads into void.", WireID, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));

            return true;
        }

        /// <summary>
        /// Connect the run-time-connection to the next snippet. The logic goes from outbox to inbox.
        /// </summary>
        /// <param name="callback"></param>
        /// <returns></returns>
        public bool MakeConnection(findSnippetDelegate callback)
        {
            // The callback maps a wire end to the plug attached there.
            Plugs other = callback(connectedWireEnd);

            // Set Dependency
            if (other == null)
                throw new SnippetCompilationException("Die Verbindung zum nächsten Snippet konnte nicht aufgelöst werden!\n Das nächste Snippet ist null.", new CompilationErrorPosition("findSnippetDelegate returns null.", this.Owner.Id, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));

            // The connection is stored before direction checks, so it is already set when an
            // exception is thrown.
            connectedClass = other.Owner;
            connectedPlug = other;

            // Tested as flags, so an Inbox|Multi plug counts as an inbox.
            if ((_plugboxType & PlugboxType.pt_Inbox) > 0)
            {
                if ((other.plugboxType & PlugboxType.pt_Inbox) > 0)
                    throw new SnippetCompilationException("Die Verbindung zum nächsten Snippet ist fehlerhaft!\nZwei Eingänge miteinander verbunden.", new CompilationErrorPosition("Two inbox plugs are connected", WireID, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));
            }
            else if ((_plugboxType & PlugboxType.pt_Outbox) > 0)
            {
                if ((other.plugboxType & PlugboxType.pt_Outbox) > 0)
                    throw new SnippetCompilationException("Die Verbindung zum nächsten Snippet ist fehlerhaft!\nZwei Ausgänge miteinander verbunden.", new CompilationErrorPosition("Two outbox plugs are connected", WireID, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));
            }

            return true;
        }
    }
}
