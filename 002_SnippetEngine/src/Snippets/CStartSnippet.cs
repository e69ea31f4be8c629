/*
 * Compiles the start point of a snippet graph. It reads a single outbox plug, and Prepare demands
 * that exactly one plug exists and that it is wired. WriteInstructions emits nothing of its own
 * but hands the code list to the connected block.
 */
using SnippetEngine.Snippets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SnippetEngine.Snippets
{
    class CStartSnippet: CompilerSnippetClass
    {
        public override Guid Kennung => Guid.Parse("78156A55-E94A-4C7E-9BD5-0A71A40B24A1");

        public override bool ReadFromSnippet(byte[]data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (BinaryReader reader = new BinaryReader(ms))
                {
                    reader.ReadDouble(); // Left
                    reader.ReadDouble(); // Top
                    reader.ReadDouble(); // Width
                    reader.ReadDouble(); // Height
                    // The start point's only plug is an outbox with plug ID 0, the one
                    // WriteInstructions follows.
                    AddPlug(new Plugs(0, reader.ReadInt64(), Plugs.PlugboxType.pt_Outbox));
                }
            }

            return true;
        }

        public override bool Prepare(out string[] Informations)
        {
            if (getPlugs().Count() == 0)
                throw new SnippetCompilationException("Vom Start-Punkt geht keine Verbindung ab.", new CompilationErrorPosition("empty starting point", Id, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));
            // Two or more plugs count as a malformed sheet rather than a wiring error.
            if (getPlugs().Count() > 1)
                throw new SnippetCompilationException("Vom Start-Punkt geht mehr als eine Verbindung ab.", new CompilationErrorPosition("overcrowded starting point", Id, CompilationErrorPosition.CompilationErrorType.IllegalSnippSheet));
            if (getPlugs()[0].connectedClass == null)
                throw new SnippetCompilationException("Vom Start-Punkt geht keine Verbindung ab.", new CompilationErrorPosition("empty starting point", Id, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));

            Informations = new string[0];
            return true;
        }

        public override bool WriteInstructions(List<SnippetExecutionInstruction> Code, CompilerSnippetClass.SafeRessource safeRessource)
        {
            // Every instruction comes from the chain of blocks reached from here; Prepare has
            // already rejected an unwired start.
            return getPlugs(0)[0].connectedClass.WriteInstructions(Code, safeRessource);
        }
    }
}
