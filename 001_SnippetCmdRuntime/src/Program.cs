using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SnippetCmdRuntime
{
    class Program
    {
        /// <summary>
        /// Existierende Antworten vorschoppen. Sie werden im Lauf der Ausführung genutzt.
        /// </summary>
        static Dictionary<string, string> ValuesList = new Dictionary<string, string>();

        /// <summary>
        /// Hier werden die Inhalte von Write-Statement und return-Statement erfasst
        /// </summary>
        static List<string> ResultList = new List<string>();

        /// <summary>
        ///  Verarbeitung eines externen Funktionsparameters, der eine oder mehrere Antworten vom Nutzer einfordert.
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        private static object CallArg(params object[] a)
        {
            // With no argument, the answer is stored under the empty name.
            string varName = "";
            if (a.Count() > 0)
            {
                varName = a[0] as string;
            }
            string val;
            // Each name is asked for only once. Later calls with the same name reuse the first
            // answer for the rest of the run.
            if (ValuesList.ContainsKey(varName))
            {
                val = ValuesList[varName];
            }
            else
            {
                Console.WriteLine("Es wird ein Wert für " + varName + " erwartet: ");
                // ReadLine returns null at end of input. That null is stored and returned
                // unchanged, because none of the TryParse calls accept it.
                val = Console.ReadLine();
                ValuesList.Add(varName, val);
            }


            // The order matters: a whole number becomes a long before double is tried, so "42"
            // yields 42L and not 42.0. Double.TryParse follows the current culture, so whether
            // "1,5" or "1.5" becomes 1.5 depends on the machine. "true" or "False" become bool,
            // and anything else stays a string.
            long lngVal;
            if (Int64.TryParse(val, out lngVal))
                return lngVal;

            double dblVal;
            if (Double.TryParse(val, out dblVal))
                return dblVal;

            bool boolVal;
            if (Boolean.TryParse(val, out boolVal))
                return boolVal;

            return val;
        }



        static void Main(string[] args)
        {

            Console.WriteLine("==========================================================");
            Console.WriteLine("=====   Snippet Engine CommandLine Execution Tool    =====");
            Console.WriteLine("==========================================================");
            Console.WriteLine("");
            Console.WriteLine("Version: " + SnippetEngine.SnippetEngineVersion.VersionString);
            Console.WriteLine("Datum: " + SnippetEngine.SnippetEngineVersion.ReleaseDate);
            Console.WriteLine("");
            Console.WriteLine("Bereite Engine vor...");



            // eine Funktion zur Meta-Datenanfrage / Abfrage von Parameterwerte
            // wird registriert

            SnippetEngine.ExpressionExecutionEngine._RegisterExternalFunction("arg", CallArg);


            Console.WriteLine("");
            // Zuerst wird geprüft, ob die Ausführungsparameter Plausibel geliefert wurden
            // Es gilt die Konvention:
            // <param1?>,...,<paramN?>, <Pfad zu auszuführender .exs Datei>


            if (args.Count() == 0)
            {
                Console.WriteLine("Fehler: Es wurde keine Datei übergeben!");
                Console.WriteLine("Der letzte Parameter muss immer der Pfad auf eine gültige *.exs-Datei sein.");
                return;
            }

            // ist die Datei auf die der letzte Parameter zeigt, existent und ladbar?
            var lastIndex = args.Count() - 1;
            // Die Parameter davor sind vorab gegebene Antworten <name>=<wert>; ohne "=" gilt der
            // Parameter als Antwort für arg() ohne Namen.
            foreach (var given in args.Take(lastIndex))
            {
                int eq = given.IndexOf('=');
                ValuesList[eq < 0 ? "" : given.Substring(0, eq)] = given.Substring(eq + 1);
            }
            var exfile = args[lastIndex];
            Console.WriteLine("Datei: " + exfile);

            var execFile = new FileInfo(exfile);
            if (!execFile.Exists)
            {
                Console.WriteLine("Fehler: Die auszuführende Datei existiert nicht!");
                Console.WriteLine("Der letzte Parameter muss immer der Pfad auf eine gültige *.exs-Datei sein.");

                return;
            }

            Console.WriteLine("öffne " + execFile.Name + "...");




            // wir starten unsere Laufzeitumgebung
            var execSs = new SnippetEngine.SnippetExecutable(execFile);

            Console.WriteLine("====Ausführen====");

            // durchstarten und ausführen 
            execSs.Execute(addConLine);

            Console.WriteLine("====Ende====");

            // letzter Halt:
            Console.WriteLine("====Ergebnis:===================");

            // The summary repeats, in order, everything addConLine collected while Execute ran.
            foreach (var resultLine in ResultList)
            {
                Console.WriteLine(resultLine);
            }
            Console.WriteLine("================================");

            // Waits for Enter so the output stays visible before the console closes.
            Console.ReadLine();
        }




        /// <summary>
        /// In dieser Funktion findet die Verarbeitung der Daten im Fall von Write und return statt.
        /// Das Argument line ist das übergebene Objekt, dessen Inhalt als String erfasst und ausgegeben wird.
        /// </summary>
        /// <param name="line"></param> 
        private static Boolean addConLine(object line)
        {
            // Each value is stored as text for the summary and printed right away. It always
            // returns true.
            ResultList.Add(line.ToString());
            Console.WriteLine(line);
            return true;
        }
    }
}
