/*
 * Compiles a message block of the snippet graph. ReadFromSnippet builds its plugs and texts from
 * the stored bytes, and Prepare checks the wiring. WriteInstructions emits an ioMessage
 * instruction and then continues with the block on its outbox. The first emission records its code
 * position, so a later visit through another path or a loop emits a backward jump instead of a
 * second copy.
 */
using SnippetEngine.Snippets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SnippetEngine.Snippets
{
    public class CMessageSnippet : CompilerSnippetClass
    {
        public string Caption { get; private set; }
        public string Message { get; private set; }
        public override Guid Kennung => Guid.Parse("3A0B15B9-EF16-46F4-BB0A-158F124F90E2");

        /// <summary>
        /// Index in the code list where this block's ioMessage was emitted; null until the first
        /// WriteInstructions call.
        /// </summary>
        private int? alreadyWritten = null;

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

                    // Every inbox plug gets plug ID 0 and accepts several wires; the single outbox
                    // is plug ID 1, which WriteInstructions follows.
                    int Inports = reader.ReadInt32();
                    for (int i = 0; i < Inports; i++)
                    {
                        AddPlug(new Plugs(0, reader.ReadInt64(), Plugs.PlugboxType.pt_Inbox | Plugs.PlugboxType.pt_Multi));
                    }

                    AddPlug(new Plugs(1, reader.ReadInt64(), Plugs.PlugboxType.pt_Outbox));

                    // Both strings are length-prefixed as BinaryReader.ReadString expects;
                    // WriteInstructions stores Message as a resource.
                    Caption = reader.ReadString();
                    Message = reader.ReadString();
                }
            }
            return true;
        }

        public override bool Prepare(out string[] Informations)
        {
            // Only a block with a wired inbox is checked; an unreached block passes without an
            // outgoing wire.
            if (getPlugs().Any(p => (p.plugboxType & Plugs.PlugboxType.pt_Inbox) > 0 && p.connectedClass != null))
                if (!getPlugs().Any(p => (p.plugboxType & Plugs.PlugboxType.pt_Outbox) > 0 && p.connectedClass != null))
                    throw new SnippetCompilationException("Die Befehlskette endet nicht an einem End-Punkt", new CompilationErrorPosition("outbox empty", Id, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));

            Informations = new string[0];
            return true;
        }

        public override bool WriteInstructions(List<SnippetExecutionInstruction> Code, CompilerSnippetClass.SafeRessource safeRessource)
        {
            // if already written, then jump to those position
            if (alreadyWritten.HasValue)
            {
                SnippetExecutionInstruction jump = new SnippetExecutionInstruction();
                jump.Code = SnippetExecutionInstruction.InstructionOpCode.ioJump;
                // The offset is relative to the jump's own index: if the block was emitted at 4
                // and the list now holds 9 instructions, the jump lands at index 9 and gets p1 =
                // -(9 - 4) = -5.
                jump.p1 = Code.Count - alreadyWritten.Value;
                jump.p1 *= -1;

                Code.Add(jump);
                return true;
            }

            // save resource
            int resID = safeRessource(Message);

            // save position
            alreadyWritten = Code.Count();

            // Save my instruction
            SnippetExecutionInstruction instruction = new SnippetExecutionInstruction();
            instruction.Code = SnippetExecutionInstruction.InstructionOpCode.ioMessage;
            instruction.p1 = resID;
            
            Code.Add(instruction);
            return getPlugs(1)[0].connectedClass.WriteInstructions(Code, safeRessource);
        }
    }

}
