using System;
using System.Collections.Generic;
using System.Linq;

namespace SnippetEngine.Snippets
{
    /// <summary>
    /// Condition block with two paths: plug 1 on true, plug 2 on false.
    /// </summary>
    class CIfElseSnippet : CompilerSnippetClass
    {
        public override Guid Kennung
        {
            get { return Guid.Parse("{227D4AA8-BA53-4964-ADBE-D5E624BF9073}"); }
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

                    ExpressionString = br.ReadString();

                    int curPlug = br.ReadInt32();
                    for (int i = 0; i < curPlug; i++)
                    {
                        AddPlug(new Plugs(0, br.ReadInt64(), Plugs.PlugboxType.pt_Inbox | Plugs.PlugboxType.pt_Multi));
                    }

                    AddPlug(new Plugs(1, br.ReadInt64(), Plugs.PlugboxType.pt_Outbox)); //if-plug
                    AddPlug(new Plugs(2, br.ReadInt64(), Plugs.PlugboxType.pt_Outbox)); //else plug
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
                throw new SnippetCompilationException("Konnte den Ausdruck nicht kompilieren. " + ex.Message, new CompilationErrorPosition("compile expression failed.", this.Id, CompilationErrorPosition.CompilationErrorType.ExpressionCompilation));
            }

            if (suc == false)
            {
                throw new SnippetCompilationException("Konnte den Ausdruck nicht kompilieren.", new CompilationErrorPosition("compile expression failed.", this.Id, CompilationErrorPosition.CompilationErrorType.ExpressionCompilation));
            }

            #region Alles außer Ausnahmekreislauf-Dienst
            if (getPlugs().Any(p => { return ((p.plugboxType & Plugs.PlugboxType.pt_Inbox) > 0) && p.connectedClass != null; }))
            {
                suc = getPlugs().All(p => { return ((p.plugboxType & Plugs.PlugboxType.pt_Outbox) == 0) || p.connectedClass != null; });
            }

            if (suc == false)
            {
                throw new SnippetCompilationException("Die Befehlskette endet nicht an einem End-Punkt", new CompilationErrorPosition("outbox empty", this.Id, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));
            }
            #endregion

            Informations = new string[] { "IfElseSnippet-> ExpressionCode: " + exp.Code.Count().ToString() + " Bytes."};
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
                jump.p1 = -1 * jump.p1; //nach Oben muss man?
                Code.Add(jump);
                return true; //Fertig
            }

            SnippetExecutionInstruction LetzteAnweisung = new SnippetExecutionInstruction();
            // Recorded before either branch is written, so loops back into this block become
            // jumps.
            alreadyWritten = Code.Count();


            LetzteAnweisung.Code = SnippetExecutionInstruction.InstructionOpCode.ioIfElse;
            LetzteAnweisung.p1 = safeRessource(exp);

            Code.Add(LetzteAnweisung);

            bool a = getPlugs(1)[0].connectedClass.WriteInstructions(Code, safeRessource);
            // True when the then-path ended in a back jump, so no extra skip over the else code is
            // needed.
            bool falseplayedfirst = Code[Code.Count - 1].Code == SnippetExecutionInstruction.InstructionOpCode.ioJump;

            // p2 is the offset to the else code. It is patched in after the then-code length is
            // known.
            LetzteAnweisung.p2 = Code.Count - alreadyWritten.Value;

            // One more to step over the placeholder jump that is added below.
            if (falseplayedfirst == false) LetzteAnweisung.p2++;

            Code[alreadyWritten.Value] = LetzteAnweisung;

            //Wenn falseplayedfirst false ist:
            //then-weg landet in intrXY auf einer Operation, die NICHT "ioJump" ist.
            //Also muss man (falls dieses Ziel bereits von else-weg kompiliert wurde) den Sprung von IfElse noch um eins erhöhen
            //Wurde von else noch NICHTS geschrieben, so wird ebenfalls das ioJump-Statement in else erzeugt, und diese Erhöhung ist ebenfalls ausgewogen.
            //Falseplayedfirst==true bedeutet entweder, dass else wieder genau auf die instruction jump trifft, oder else kein destination ist, wodurch sich autmatisch wieder die Position zum ende ausgleicht.


            //Hier ist die Destination für then-Weg-Terminierung:
            int HalboffeneSprungAdresse = -1;
            //Einige Snippets brauchen uU hieran keine Veränderung. Da die Sprungadresse beim aufeinanderfolgenden Auswerten von Plug0 eine zu programmierende ist.

            //Und hier terminiert der else-Weg
            LetzteAnweisung = null;

            // Placeholder jump at the end of the then-path. Its distance is only known after the
            // else code is written.
            if (falseplayedfirst == false)
            {
                //Man spring vom ELSE-Plug auf den nächsten Schritt -> Platzhalter
                SnippetExecutionInstruction tmp = new SnippetExecutionInstruction();
                tmp.Code = SnippetExecutionInstruction.InstructionOpCode.ioJump;
                HalboffeneSprungAdresse = Code.Count;

                Code.Add(tmp);
                LetzteAnweisung = tmp;
            }

            bool b = getPlugs(2)[0].connectedClass.WriteInstructions(Code, safeRessource);

            if (falseplayedfirst == false)
            {
                // Example: placeholder at 20 and Code.Count 26 after the else code gives p1 = 5,
                // which lands just past the else code.
                LetzteAnweisung.p1 = Code.Count - HalboffeneSprungAdresse - 1;
                Code[HalboffeneSprungAdresse] = LetzteAnweisung;
            }

            return a & b;
        }
    }
}
