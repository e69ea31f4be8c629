using SnippetEngine.Snippets;
using System;
using System.IO;

namespace SnippetEngine.Snippets
{
    /// <summary>
    /// Numeric values must match the type integer stored in the serialized node.
    /// </summary>
    public enum WireNodeType
    {
        Node = 0,
        PlugStart = 1,
        PlugEnd = 2,
        Plugged = 3
    }

    public class CWireNodeSnippet : CompilerSnippetClass
    {
        public delegate CWireNodeSnippet findSnippetID(long id);

        public long OwnID;
        public long left;
        public long right;
        public override Guid Kennung => Guid.Parse("{00E8CD7F-1A4E-46D7-93AA-9D94D8ACAB78}");

        /// <summary>
        /// WireNode can have 4 different types
        /// Node = left and right are both used, so only connecting sticks
        /// PlugStart = only right is used and left defined -1 
        /// PlugEnd = only read is used and left defined as -1, so it's the end of a wire
        /// Plugged = left and right are undefined (-1). So it's connected to a plug on a snippet
        /// </summary>
        public WireNodeType NodeType { get; private set; }

        /// <summary>
        /// The cast does not validate the type value; unknown integers are kept as they are.
        /// </summary>
        public override bool ReadFromSnippet(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (BinaryReader reader = new BinaryReader(ms))
                {
                    reader.ReadDouble(); // Left
                    reader.ReadDouble(); // Top
                    reader.ReadDouble(); // Width
                    reader.ReadDouble(); // Height
                    
                    NodeType = (WireNodeType)reader.ReadInt32();

                    OwnID = reader.ReadInt64();
                    left = reader.ReadInt64();
                    right = reader.ReadInt64();
                }
            }
            return true;
        }

        /// <summary>
        /// Yes this is a wire-node right side of a wire to the left, or opposite.
        /// So other snippets can negotiate this with themselfs
        /// </summary>
        public bool NormalizeWire(findSnippetID callback)
        {
            // Only interior nodes, with both neighbours set, can be shortcut.
            if (left != -1 && right != -1)
            {
                // Test, if L knows R

                CWireNodeSnippet LeftSnippet = callback(left);
                CWireNodeSnippet RightSnippet = callback(right);

                // Both neighbours missing means an orphaned node and is an error; exactly one
                // missing just returns false.
                if (LeftSnippet == null && RightSnippet == null)
                    throw new SnippetCompilationException("Ungülte Verbindung im Kabelsatz!\nLinke und rechte Seite eines Knoten sind null.", new CompilationErrorPosition( "Verwaister Node im Kabelsatz. Left und Right ist null", OwnID, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));

                if (LeftSnippet != null && RightSnippet != null)
                {
                    // Links the neighbours directly to each other, bypassing this node. Repeated
                    // calls collapse a chain of sticks.
                    LeftSnippet.right = right;
                    RightSnippet.left = left;

                    return true;
                }
                else
                    return false;
            }
            else
                return false;
        }

        public override bool Prepare(out string[] Informations)
        {
            Informations = new string[0];
            return true;
        }

        /// <summary>
        /// Wire nodes are only resolved into plug connections and never emit code.
        /// </summary>
        public override bool WriteInstructions(System.Collections.Generic.List<SnippetExecutionInstruction> Code, SafeRessource safeRessource)
        {
            throw new NotSupportedException();
        }
    }


}
