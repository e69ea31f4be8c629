/*
 * Conditional snippet that reads one expression string and its plugs, compiles the expression in
 * Prepare, and emits an ioIf instruction. The code of the snippet connected to outbox plug 1
 * follows that instruction. WriteInstructions passes the expression compiled in Prepare to
 * safeRessource, so Prepare has to have succeeded first. A second visit during emission writes a
 * backward jump to this snippet's first instruction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SnippetEngine.Snippets
{
    public class CIfSnippet : CompilerSnippetClass
    {
        public override Guid Kennung
        {
            get { return Guid.Parse("{6FC3BED0-7DB4-44EB-A1C9-550BD6753617}"); }
        }

        public string ExpressionString { get; private set; }
        

        ExpressionClass exp;

        public override bool ReadFromSnippet(byte[] data)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(data))
            {
                using (System.IO.BinaryReader br = new System.IO.BinaryReader(ms))
                {
                    br.ReadDouble(); br.ReadDouble(); br.ReadDouble(); br.ReadDouble();

                    // The expression string comes right after the position values and before the
                    // plug count. The jump snippet reads its string after the plugs instead.
                    ExpressionString = br.ReadString();

                    int curPlug = br.ReadInt32();
                    for (int i = 0; i < curPlug; i++)
                    {
                        AddPlug(new Plugs(0, br.ReadInt64(), Plugs.PlugboxType.pt_Inbox | Plugs.PlugboxType.pt_Multi));
                    }

                    // The only outbox is plug number 1.
                    AddPlug(new Plugs(1, br.ReadInt64(), Plugs.PlugboxType.pt_Outbox));
                }
            }
            return true;
        }
        public override bool Prepare(out string[] Informations)
        {
            bool suc = false;

            try
            {
                suc = ExpressionCompiler.CompileExpression(ExpressionString, out exp);
            } 
            catch (Exception ex)
            {
                // Any exception from the expression compiler is wrapped, so callers see only
                // SnippetCompilationException tagged with this snippet's Id.
                throw new SnippetCompilationException("Konnte den Ausdruck nicht kompilieren. " + ex.Message, new CompilationErrorPosition("compile expression failed.", this.Id, CompilationErrorPosition.CompilationErrorType.ExpressionCompilation));
            }

            if (suc == false)
            {
                throw new SnippetCompilationException("Konnte den Ausdruck nicht kompilieren.", new CompilationErrorPosition("compile expression failed.", this.Id, CompilationErrorPosition.CompilationErrorType.ExpressionCompilation));
            }

            // Set before the wiring check, which can still throw afterwards.
            Informations = new string[] { "IfSnippet-> ExpressionCode: " + exp.Code.Count().ToString() + " Bytes." };

            #region Alles außer Ausnahmekreislauf-Dienst
            // When some inbox is connected, at least one outbox must be connected. An unconnected
            // snippet passes because suc is already true here.
            if (getPlugs().Any(p => { return ((p.plugboxType & Plugs.PlugboxType.pt_Inbox) > 0) && p.connectedClass != null; }))
            {
                suc = getPlugs().Any(p => { return ((p.plugboxType & Plugs.PlugboxType.pt_Outbox) > 0) && p.connectedClass != null; });
            }

            if (suc == false)
            {
                throw new SnippetCompilationException("Die Befehlskette endet nicht an einem End-Punkt", new CompilationErrorPosition("outbox empty", this.Id, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));
            }
            #endregion
            return true;
        }

        int? alreadyWritten = null;
        public override bool WriteInstructions(List<SnippetExecutionInstruction> Code, SafeRessource safeRessource)
        {
            if (alreadyWritten != null)
            {
                //Ich hab die Schleife schon geschrieben. Spring in den bereits angelegten Code
                SnippetExecutionInstruction jump = new SnippetExecutionInstruction();
                jump.Code = SnippetExecutionInstruction.InstructionOpCode.ioJump;
                jump.p1 = Code.Count - alreadyWritten.Value;
                // If first written at index 4 with Code.Count now 9, p1 becomes -5.
                jump.p1 = -1 * jump.p1; //nach Oben muss man?
                Code.Add(jump);
                return true; //Fertig
            }

            // Recorded before following the outbox, so a loop back here emits the jump above
            // instead of recursing forever.
            alreadyWritten = Code.Count;
                        
            SnippetExecutionInstruction LetzteAnweisung = new SnippetExecutionInstruction();

            LetzteAnweisung.Code = SnippetExecutionInstruction.InstructionOpCode.ioIf;
            LetzteAnweisung.p1 = safeRessource(exp); 
            
            Code.Add(LetzteAnweisung);
                        
            // Only outbox plug 1 is followed, and its result is returned.
            return getPlugs(1)[0].connectedClass.WriteInstructions(Code, safeRessource);
        }
    }
}
