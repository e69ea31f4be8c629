/*
 * Snippet that reads a target string from its payload and emits an ioLongCall instruction whose p1
 * comes from passing that string to safeRessource. Emission then continues with the snippet on
 * outbox plug 1. Prepare only checks that a connected inbox is matched by a connected outbox,
 * because there is no expression to compile. Reaching this snippet again during emission writes a
 * backward jump instead of a second call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SnippetEngine.Snippets
{
    class CJumpSnippet : CompilerSnippetClass
    {
        public override bool Prepare(out string[] Informations)
        {
            Informations = new string[] { };
            #region Alles außer Ausnahmekreislauf-Dienst
            if (getPlugs().Any(p => { return ((p.plugboxType & Plugs.PlugboxType.pt_Inbox) > 0) && p.connectedClass != null; }))
            {
                if (!getPlugs().Any(p => { return ((p.plugboxType & Plugs.PlugboxType.pt_Outbox) > 0) && p.connectedClass != null; }))
                {
                    throw new SnippetCompilationException("Die Befehlskette endet nicht an einem End-Punkt", new CompilationErrorPosition("outbox empty", this.Id, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));
                }
            }
            #endregion

            return true;
        }

        /// <summary>
        /// Holds the string read from the payload exactly as read.
        /// </summary>
        string JumpTarget;

        public override bool ReadFromSnippet(byte[] data)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(data))
            {
                using (System.IO.BinaryReader br = new System.IO.BinaryReader(ms))
                {
                    br.ReadDouble(); br.ReadDouble(); br.ReadDouble(); br.ReadDouble();

                    int curPlug = br.ReadInt32();
                    for (int i = 0; i < curPlug; i++)
                    {
                        AddPlug(new Plugs(0, br.ReadInt64(), Plugs.PlugboxType.pt_Inbox | Plugs.PlugboxType.pt_Multi));
                    }
                    AddPlug(new Plugs(1, br.ReadInt64(), Plugs.PlugboxType.pt_Outbox));

                    // Read after the outbox ID as the last field of the payload.
                    JumpTarget = br.ReadString();
                }
            }
            return true;
        }

        public override Guid Kennung => Guid.Parse("{8062f8c5-d3fa-4031-9b54-4ccfb0d0fd4e}"); //CjumPSNIPPET


        int? alreadyWritten = null;
        public override bool WriteInstructions(List<SnippetExecutionInstruction> Code, SafeRessource safeRessource)
        {
            if (alreadyWritten != null)
            {
                //Ich hab die Schleife schon geschrieben. Spring in den bereits angelegten Code
                SnippetExecutionInstruction jump = new SnippetExecutionInstruction();
                jump.Code = SnippetExecutionInstruction.InstructionOpCode.ioJump;
                jump.p1 = Code.Count - alreadyWritten.Value;
                // If first written at index 2 with Code.Count now 8, p1 becomes -6.
                jump.p1 = -1 * jump.p1; //nach Oben muss man?
                Code.Add(jump);
                return true; //Fertig
            }

            // Recorded before following the outbox, so a cycle back here takes the jump branch.
            alreadyWritten = Code.Count();
            SnippetExecutionInstruction sei = new SnippetExecutionInstruction();
            sei.Code = SnippetExecutionInstruction.InstructionOpCode.ioLongCall;
            // The target string is stored through safeRessource, and p1 keeps the returned value.
            sei.p1 = safeRessource(JumpTarget);
            Code.Add(sei);
            return getPlugs(1)[0].connectedClass.WriteInstructions(Code, safeRessource);
        }
    }
}
