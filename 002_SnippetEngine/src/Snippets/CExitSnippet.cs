/*
 * Terminal snippet: it reads only its inbox plugs, needs no preparation, and emits a single
 * terminate instruction without following any further connection.
 */
using System;
using System.Collections.Generic;

namespace SnippetEngine.Snippets
{
    /// <summary>
    /// Das ExitSnippet beendet das Programm
    /// </summary>
    public class CExitSnippet : CompilerSnippetClass
    {
        public override Guid Kennung
        {
            get { return Guid.Parse("{D6E812E7-6063-40FD-B519-1B25790ABA87}"); }
        }

        public override bool ReadFromSnippet(byte[] data)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(data))
            {
                using (System.IO.BinaryReader br = new System.IO.BinaryReader(ms))
                {
                    // Skips the four position values. No outbox plug is read, so the payload ends
                    // after the inbox IDs.
                    br.ReadDouble(); br.ReadDouble(); br.ReadDouble(); br.ReadDouble();

                    int curPlug = br.ReadInt32();
                    for (int i = 0; i < curPlug; i++)
                    {
                        AddPlug(new Plugs(0, br.ReadInt64(), Plugs.PlugboxType.pt_Inbox | Plugs.PlugboxType.pt_Multi));
                    }
                }
            }
            return true;
        }
        public override bool Prepare(out string[] Informations)
        {
            Informations = new string[0];
            //Keine Vorbereitung nötig, da kein EXPRESSION oder löhnliches.
            return true;
        }

        public override bool WriteInstructions(List<SnippetExecutionInstruction> Code, SafeRessource safeRessource)
        {
            SnippetExecutionInstruction LetzteAnweisung = new SnippetExecutionInstruction();

            LetzteAnweisung.Code = SnippetExecutionInstruction.InstructionOpCode.ioTerminate;

            Code.Add(LetzteAnweisung);

            // Nothing is called on a connected snippet, so the chain emitted along this path ends
            // with this instruction.
            return true; //Diesem Snippet darf keine weitere Anweisung folgen. Deshalb wird es auch die ataktuell laufende Berechnung korrekt beenden.
        }
    }
}
