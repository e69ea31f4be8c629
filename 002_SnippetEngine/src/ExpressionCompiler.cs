/*
 * Turns an infix expression string into a postfix list of Expression instructions.
 * CompileExpression first rewrites grouping parentheses as square brackets and pads operators with
 * spaces, then ExprTree.Normalize builds a binary tree by splitting the text recursively at
 * top-level bracket pieces (TestAufKlammern) and at the leftmost operator token (isRegExpr).
 * ValidateTree checks that every node with children holds an operator, TextOut renders the tree in
 * prefix form, and Compile emits operands before their operator. extractVariables later scans the
 * compiled list for "$" and "$$" names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SnippetEngine
{
    /// <summary>
    /// One piece of an expression as split by TestAufKlammern: its text and whether it stood inside
    /// a top-level bracket pair. Equality goes by a per-instance id, not by content.
    /// </summary>
    internal struct ExpressionBracket
    {
        private static Random _rand;

        public string Expression;
        public bool Bracket;

        long id;


        static ExpressionBracket()
        {
            _rand = new Random();

            // Discards values until a draw leaves remainder 5 when divided by 17; each pass
            // consumes two draws, one in the test and one in the body.
            while (_rand.Next() % 17 != 5)
                _rand.Next();
        }

        public ExpressionBracket(string expression, bool bracket = false)
        {
            this.Expression = expression;
            this.Bracket = bracket;

            // Mixes a random draw, the tick count and the text's hash into a 64-bit id; null text
            // hashes as "".
            this.id = (Convert.ToInt64(_rand.Next()) + Convert.ToInt64(Environment.TickCount) + (this.Expression ?? "").GetHashCode());
        }

        /// <summary>
        /// Compares ids only, so two pieces with the same text and flag are unequal; Normalize
        /// relies on this to remove exactly the chosen pieces from an array.
        /// </summary>
        public static bool operator ==(ExpressionBracket a, ExpressionBracket b)
        {
            return a.id == b.id;
        }
        public static bool operator !=(ExpressionBracket a, ExpressionBracket b)
        {
            return a.id != b.id;
        }
        public override bool Equals(object obj)
        {
            if (obj is ExpressionBracket)
                return ((ExpressionBracket)obj).id == this.id;
            else
                return base.Equals(obj);

        }
        /// <summary>
        /// Folds the id into an int by remainder, so equal ids give equal hashes, as Equals
        /// requires.
        /// </summary>
        public override int GetHashCode()
        {
            return Convert.ToInt32(this.id % int.MaxValue);
        }
    }

    internal static class ExpressionCompilerHelper
    {

        /// <summary>
        /// Splits at the leftmost space-separated token that is an operator; tokens before and
        /// after are rejoined with single spaces. Example: "$a = 5 + 3" yields left "$a", op "=",
        /// right "5 + 3". The leftmost operator always wins, so there is no precedence: "1 * 2 + 3"
        /// splits at "*" with right "2 + 3". Returns false with op null when no token is an
        /// operator.
        /// </summary>
        public static bool isRegExpr(string expression, out string left, out string right, out string op)
        {

            // Tokens rely on the spaces NormalizeString puts around operators; an operator without
            // them would stay inside a longer token.
            string[] splitted = expression.Split(' ');

            if (splitted.Count() == 0)
            {
                left = null;
                right = null;
                op = expression;
                return false;
            }


            for (int i = 0; i < splitted.Count(); i++)
            {
                if (splitted[i] == "&" || splitted[i] == "|" || splitted[i] == "^" || splitted[i] == "=" ||
                    splitted[i] == "==" || splitted[i] == "!=" ||
                    splitted[i] == "<" || splitted[i] == ">" ||
                    splitted[i] == "<=" || splitted[i] == ">=" ||
                    splitted[i] == "!" ||
                    splitted[i] == "+" || splitted[i] == "-" || splitted[i] == "*" || splitted[i] == "/" || splitted[i] == "%")
                {

                    // A lone operator token reports null sides; Normalize takes two null sides as
                    // marking the node an operator whose text already is that token.
                    if (splitted.Count() == 1)
                    {
                        left = null;
                        right = null;
                        op = splitted[0];
                        return true;
                    }

                    // Empty tokens from leading or trailing spaces still add a space, so a missing
                    // side comes out as "" rather than null: " * c" gives left "" and right "c".
                    left = "";
                    foreach (string token in splitted.Take(i))
                        left = left + token + " ";

                    if (left.Length > 0) left = left.Substring(0, left.Length - 1);

                    right = "";
                    foreach (string token in splitted.Skip(i + 1))
                        right = right + token + " ";

                    if (right.Length > 0) right = right.Substring(0, right.Length - 1);

                    op = splitted[i];
                    return true;
                }
            }

            left = null;
            right = null;
            op = null;
            return false;
        }

        /// <summary>
        /// Splits the text at top-level square brackets into plain and bracketed pieces; inner
        /// brackets stay in the bracketed piece's text. Example: "[a + b] * c" gives bracketed "a +
        /// b" and plain " * c". Empty pieces are dropped, a final piece starting with ';' is
        /// discarded, and unbalanced brackets throw. Returns true unless exactly one piece remains,
        /// so a lone piece, bracketed or not, reports false.
        /// </summary>
        public static bool TestAufKlammern(string expression, out ExpressionBracket[] Brackets)
        {
            string piece = "";
            List<ExpressionBracket> tempbr = new List<ExpressionBracket>();


            int opens = 0;

            for (int i = 0; i < expression.Length; i++)
            {
                if (expression[i] == '[')
                {
                    if (opens == 0)
                    {
                        tempbr.Add(new ExpressionBracket(piece, false));
                        piece = "";
                    }
                    else
                        piece += expression[i];
                    opens++;
                }
                else
                    if (expression[i] == ']')
                {
                    opens--;
                    if (opens == 0)
                    {
                        tempbr.Add(new ExpressionBracket(piece, true));
                        piece = "";
                    }
                    else
                        if (opens < 0)
                        throw new ExpressionCompilationException("Die Klammern sind im Ausdruck nicht ausgeglichen. Es gibt mehr schließende als öffnende Klammern.");
                    else
                        piece += expression[i];

                }
                else
                {
                    piece += expression[i];
                }
            }
            if (opens != 0)
                throw new ExpressionCompilationException("Die Klammern sind im Ausdruck nicht ausgeglichen. Es gibt mehr öffnende als schließende Klammern.");

            if (piece.Trim().Length > 0)
                if (piece.Trim()[0] != ';')
                {
                    tempbr.Add(new ExpressionBracket(piece, false));
                }

            tempbr = tempbr.Where(b => (b.Expression ?? "").Length > 0).ToList();
            Brackets = tempbr.ToArray();
            return !(tempbr.Count == 1);
        }
    }
    public static class ExpressionCompiler
    {
        /// <summary>
        /// Rewrites '(' as '[' when it opens a group, at the start or after a space, operator or
        /// bracket character, and keeps '(' after any other character, where it reads as a call
        /// such as "max(a)". The stack records which kind each opener became so its ')' is
        /// rewritten to match. Spaces are then put around operator characters. Example: "(a+b)*c"
        /// becomes "[a + b] * c".
        /// </summary>
        private static string NormalizeString(string Expression)
        {

            int i = 0;
            string ret = "";

            Stack<bool> brackets = new Stack<bool>();

            while (i < Expression.Length)
            {

                if (Expression[i] == '(')
                {
                    if (i == 0)
                    {
                        ret += "[";
                        brackets.Push(true);
                    }
                    else
                        if (Expression[i - 1] == ' ' ||
                        Expression[i - 1] == '+' ||
                         Expression[i - 1] == '-' ||
                          Expression[i - 1] == '/' ||
                           Expression[i - 1] == '*' ||
                            Expression[i - 1] == '%' ||
                             Expression[i - 1] == '&' ||
                             Expression[i - 1] == '|' ||
                             Expression[i - 1] == '^' ||
                             Expression[i - 1] == '!' ||
                             Expression[i - 1] == '=' ||
                             Expression[i - 1] == '<' ||
                             Expression[i - 1] == '>' ||
                             Expression[i - 1] == '(' ||
                             Expression[i - 1] == '[' ||
                             Expression[i - 1] == ')' ||
                             Expression[i - 1] == ']')
                    {
                        ret += "[";
                        brackets.Push(true);
                    }
                    else
                    {
                        ret += "(";
                        brackets.Push(false);
                    }
                }
                else if (Expression[i] == ')')
                {
                    if (brackets.Count == 0)
                        throw new ExpressionCompilationException("Die Anzahl der öffnenden und schließenden Klammern im Ausdruck ist nicht ausgeglichen. Es gibt mehr schließende Klammern als öffnende.");
                    else if (brackets.Pop())
                    {
                        ret += "]";
                    }
                    else
                        ret += ")";
                }
                else
                {

                    ret += Expression[i];
                }

                i++;
            }

            if (brackets.Count > 0)
                throw new ExpressionCompilationException("Die Anzahl der öffnenden und schließenden Klammern im Ausdruck ist nicht ausgeglichen. Es werden nicht alle Klammern geschlossen.");

            // Leerzeichen um die Operatoren einfügen

            i = 1;
            // Starts at index 1 and jumps to each operator character in turn. For "a<=b" a space
            // goes before '<', the '=' joins the token, and a space goes after it, giving "a <=
            // b"; no further match then ends the loop.
            while (i < ret.Length && i > 0)
            {

                i = ret.IndexOfAny(new char[] { '!', '=', '+', '-', '/', '*', '&', '%', '|', '<', '>', '^' }, i);
                if (i > 0)
                {

                    if (ret[i - 1] != ' ')
                    {
                        // Each inserted space shifts the text right, so i is advanced to keep
                        // pointing at the operator.
                        ret = ret.Substring(0, i) + " " + ret.Substring(i);
                        i++;
                    }

                    // A following '=' joins the operator, keeping "==", "!=", "<=" and ">=" as one
                    // token.
                    if (i + 1 < ret.Length && ret[i + 1] == '=')
                        i++;

                    if (i + 1 >= ret.Length)
                        throw new ExpressionCompilationException("Der Ausdruck endet mit einem Operator.");

                    if (ret[i + 1] != ' ')
                    {
                        ret = ret.Substring(0, i + 1) + " " + ret.Substring(i + 1);
                        i++;
                    }

                    i++;
                }
                else
                    i = ret.Length;
            }

            return ret;
        }

        /// <summary>
        /// Returns false with a null result for null or empty input. Otherwise the result is built
        /// only if every tree node with children is an operator, holding the prefix rendering and
        /// the postfix code. Unbalanced brackets, a trailing operator and the checks inside the
        /// tree code throw ExpressionCompilationException rather than returning false.
        /// </summary>
        public static bool CompileExpression(string Expression, out ExpressionClass expressionClass)
        {
            expressionClass = null;

            if (Expression == null)
                return false;

            if (Expression == "")
                return false;

            Expression = NormalizeString(Expression);

            ExprTree exp = new ExprTree();
            exp.Expression = Expression;
            exp.Normalize();

            bool valid = exp.ValidateTree();

            if (valid)
            {
                expressionClass = new ExpressionClass();
                expressionClass.ExpressionSource = exp.TextOut();
                expressionClass.Code = exp.Compile();
            }

            return valid;

        }

        [Flags()]
        public enum ExtractVariablesScope
        {

            local = 1,
            global = 2,
            all = local | global
        }

        /// <summary>
        /// Collects names from set targets and string constants in compiled code: a "$$" prefix
        /// counts as global and is tested first, a single "$" as local, and the prefix is removed,
        /// so "$$count" yields "count" only when global is requested. Each occurrence is added, so
        /// duplicates can appear.
        /// </summary>
        public static string[] extractVariables(ExpressionClass expressionClass, ExtractVariablesScope scope)
        {
            List<string> text = new List<string>();
            foreach (Expression e in expressionClass.Code)
            {

                if ((e.expressionType == ExpressionType.etSet) || e.expressionType == ExpressionType.etConst)
                {
                    string variable = e.Value as string;
                    if (variable != null)
                    {
                        if (variable.Trim().StartsWith("$$"))
                        {
                            if (scope.HasFlag(ExtractVariablesScope.global))
                                text.Add(variable.Substring(2));
                        }
                        else if (variable.Trim().StartsWith("$"))
                        {
                            if (scope.HasFlag(ExtractVariablesScope.local))
                                text.Add(variable.Substring(1));
                        }
                    }
                }
            }
            return text.ToArray();
        }

        /// <summary>
        /// Binary tree node built by Normalize. An operator node keeps its operator token in
        /// Expression and its operands in Left and Right; a leaf keeps constant, variable or call
        /// text. Brackets holds pieces a parent handed down, or the node's own split when the
        /// parent set only text.
        /// </summary>
        private class ExprTree
        {

            public string Expression;
            public ExprTree Left;
            public ExprTree Right;
            public Expression Value;
            public ExpressionBracket[] Brackets;

            /// <summary>
            /// Set by Normalize once the node's text turns out to be an operator; ValidateTree,
            /// TextOut and Compile branch on it.
            /// </summary>
            bool Operator;

            public ExprTree()
            {
                this.Brackets = new ExpressionBracket[0];
            }

            private string BracketsToString()
            {
                string retval = "";

                for (int i = 0; i < Brackets.Count(); i++)
                {
                    if (Brackets[i].Bracket)
                        retval += "(" + Brackets[i].Expression + ") ";
                    else
                        retval += Brackets[i].Expression + " ";
                }

                retval = retval.Substring(0, retval.Length - 1);
                return retval;
            }

            /// <summary>
            /// Bracket pieces are resolved first: the first plain piece must hold the operator and
            /// sit at index 0 or 1. At index 0, as in "! [x]", the remaining pieces go to Right; at
            /// index 1, as in "[a + b] * c", the first piece becomes Left and the pieces after the
            /// operator piece go to Right. The operator piece's own text is then split by isRegExpr
            /// and the node's text becomes the operator. Returns false when the text holds no
            /// operator, leaving the node a leaf.
            /// </summary>
            public bool Normalize()
            {

                bool ret = false;
                bool valid = true;

                // Testen ob Klammern im Ausdruck enthalten sind

                {


                    // Pieces are computed here only when no parent handed some down; for
                    // handed-down pieces, ret means at least one of them is bracketed.
                    if (Brackets.Count() == 0)
                    {
                        ret = ExpressionCompilerHelper.TestAufKlammern(Expression, out this.Brackets);
                    }
                    else
                    {
                        ret = (this.Brackets.Any(b => b.Bracket));
                    }

                    // A single piece becomes the whole expression, which removes one layer of
                    // redundant outer brackets. A bracketed piece is split again below.
                    bool unwrapped = Brackets.Count() == 1 && Brackets[0].Bracket;
                    if (ret == true && Brackets.Count() == 1)
                    {
                        Brackets[0].Bracket = false;
                        ret = false;
                        this.Expression = Brackets[0].Expression;
                    }
                    else
                    if (ret == false && Brackets.Count() == 1)
                    {
                        Brackets[0].Bracket = false;
                        ret = false;
                        this.Expression = Brackets[0].Expression;
                    }

                    // The unwrapped text may hold brackets of its own, as in "((a + b) * c)".
                    if (unwrapped)
                    {
                        // Clearing the pieces makes the recursive call split the unwrapped text
                        // afresh.
                        this.Brackets = new ExpressionBracket[0];
                        return Normalize();
                    }
                }

                if (ret)
                {
                    // With several pieces one must be plain, since it holds the operator joining
                    // them.
                    if (!this.Brackets.Any(b => !b.Bracket))
                        throw new ExpressionCompilationException("Ungültige Auswertung!\n" + BracketsToString());

                    ExpressionBracket br = this.Brackets.First(b => !b.Bracket);
                    int Bracketindex = Array.IndexOf(Brackets, br);

                    // At most one bracketed piece may come before the operator piece, so "[a][b] *
                    // c" is rejected.
                    if (Bracketindex > 1)
                        throw new ExpressionCompilationException("Kann Klammern nicht auflösen!\n" + BracketsToString());

                    // For "! [x]" the node text "! " keeps the operator and Right takes the
                    // bracketed "x"; Left stays empty, as for a prefix operator.
                    if (Bracketindex == 0)
                    {
                        this.Expression = br.Expression;
                        this.Left = null;
                        this.Right = new ExprTree();
                        this.Right.Brackets = this.Brackets.Where(b => br != b).ToArray();
                    }
                    else
                        if (Bracketindex == 1)
                    {
                        this.Expression = br.Expression;
                        this.Left = new ExprTree();
                        this.Left.Expression = this.Brackets[0].Expression;

                        this.Right = new ExprTree();
                        var br2 = this.Brackets[0];
                        // Removing by id drops exactly the two consumed pieces even if another
                        // piece has the same text.
                        this.Right.Brackets = this.Brackets.Where(b => br != b && br2 != b).ToArray();

                        if (this.Right.Brackets.Count() == 0)
                            this.Right = null;
                    }

                    if (this.Left != null)
                        valid &= this.Left.Normalize();

                    if (this.Right != null)
                        valid &= this.Right.Normalize();
                }

                string left, right, op;
                // No operator token: the node stays a leaf with Operator false, its text the
                // operand.
                if (!ExpressionCompilerHelper.isRegExpr(Expression, out left, out right, out op))
                    return false;

                // Empty or null sides are skipped, which lets a bracket-derived child stand: for "
                // * c" the left text is "" and only "c" is added as Right.
                if ((left ?? "").Length > 0)
                {
                    if (this.Left != null)
                        throw new ExpressionCompilationException("Algorithmus-Fehler!\nDer linke Ast ist wird doppelt belegt.");

                    this.Left = new ExprTree();
                    this.Left.Expression = left;

                    this.Left.Normalize();
                }

                if ((right ?? "").Length > 0)
                {
                    if (this.Right != null)
                        throw new ExpressionCompilationException("Algorithmus-Fehler!\nDer rechte Ast ist wird doppelt belegt.");

                    this.Right = new ExprTree();
                    this.Right.Expression = right;

                    this.Right.Normalize();
                }


                // Both sides null only for a lone operator token, whose text already is the
                // operator.
                if (left == null && right == null)
                {
                    this.Operator = true;
                }
                else if (op != null)
                {
                    this.Expression = op;
                    this.Operator = true;
                }


                return valid;
            }

            /// <summary>
            /// A node with any child must be an operator; leaves are always valid, and the check
            /// runs over the whole tree.
            /// </summary>
            public bool ValidateTree()
            {

                if (this.Left != null || this.Right != null)
                    if (!this.Operator)
                        return false;

                bool valid = true;

                if (this.Left != null)
                    valid &= this.Left.ValidateTree();

                if (this.Right != null)
                    valid &= this.Right.ValidateTree();

                return valid;
            }

            /// <summary>
            /// Renders prefix form: an operator as op(left;right) with empty slots for missing
            /// sides, a leaf containing both parentheses as CALL-&gt;text, any other leaf in double
            /// quotes. Example: "[a + b] * c" renders as *(+("a";"b");"c").
            /// </summary>
            public string TextOut()
            {
                if (!this.Operator)
                {
                    if (this.Expression.Contains('(') && this.Expression.Contains(')'))
                        return "CALL->" + this.Expression;
                    else
                        return "\"" + this.Expression + "\"";
                }

                string ret = this.Expression + "(";

                if (this.Left != null)
                    ret += this.Left.TextOut();

                ret += ";";

                if (this.Right != null)
                    ret += this.Right.TextOut();

                ret += ")";

                return ret;
            }

            /// <summary>
            /// Maps an operator token to its ExpressionType; anything else gives etUnknown, which
            /// Compile rejects.
            /// </summary>
            private ExpressionType findExpressionType(string textOperator)
            {
                ExpressionType type = ExpressionType.etUnknown;

                textOperator = textOperator.ToLower().Trim();

                if (textOperator == "&")
                    type = ExpressionType.etAnd;

                else if (textOperator == "|")
                    type = ExpressionType.etOr;

                else if (textOperator == "^")
                    type = ExpressionType.etXor;

                else if (textOperator == "=")
                    type = ExpressionType.etSet;

                else if (textOperator == "==")
                    type = ExpressionType.etEqual;

                else if (textOperator == "!=")
                    type = ExpressionType.etNotEqual;

                else if (textOperator == "<=")
                    type = ExpressionType.etLessEqual;

                else if (textOperator == ">=")
                    type = ExpressionType.etMoreEqual;

                else if (textOperator == ">")
                    type = ExpressionType.etMore;

                else if (textOperator == "<")
                    type = ExpressionType.etLess;

                else if (textOperator == "!")
                    type = ExpressionType.etNot;

                else if (textOperator == "+")
                    type = ExpressionType.etPlus;
                else if (textOperator == "-")
                    type = ExpressionType.etMinus;
                else if (textOperator == "/")
                    type = ExpressionType.etDiv;
                else if (textOperator == "*")
                    type = ExpressionType.etMult;
                else if (textOperator == "%")
                    type = ExpressionType.etMod;

                return type;
            }

            /// <summary>
            /// Emits postfix code: a leaf gives one etCall or etConst entry; an operator node emits
            /// its left operands, then its right operands, then itself. Example: "[a + b] * c"
            /// gives a, b, etPlus, c, etMult.
            /// </summary>
            public Expression[] Compile()
            {
                if (!this.Operator)
                {
                    if (this.Expression.Contains('(') && this.Expression.Contains(')'))
                    {
                        Expression callFunc = new Expression();
                        callFunc.expressionType = ExpressionType.etCall;
                        callFunc.Value = this.Expression;

                        return new Expression[1] { callFunc };
                    }
                    else
                    {
                        Expression e = new Expression();
                        e.expressionType = ExpressionType.etConst;
                        object value = null;
                        bool b;
                        int v;
                        long l;
                        double d;

                        if (this.Expression == null)
                            throw new ExpressionCompilationException("Kann Konstante nicht kompillieren.");

                        // The order matters. "5" becomes int, "5000000000" becomes long, "1.5"
                        // becomes double, and "true" becomes bool. The double is read with a dot
                        // as decimal point, whatever the current culture.
                        if (bool.TryParse(this.Expression, out b))
                        {
                            value = b;
                        }
                        else
                            if (int.TryParse(this.Expression, out v))
                        {
                            value = v;
                        }
                        else
                        if (long.TryParse(this.Expression, out l))
                        {
                            value = l;
                        }
                        else
                            if (double.TryParse(this.Expression, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d))
                        {
                            value = d;
                        }
                        else
                        {
                            // A literal of two double quotes or the word EMPTY stands for the
                            // empty string; any other unparsed text, such as a variable name "$x",
                            // is kept as is.
                            if (this.Expression == "\"\"" || this.Expression.Trim() == "EMPTY")
                                this.Expression = "";

                            value = this.Expression;
                        }


                        e.Value = value;
                        return new Expression[1] { e };
                    }
                }

                List<Expression> tmp = new List<Expression>();

                Expression[] left = null;
                Expression[] right = null;

                if (this.Left != null)
                    left = this.Left.Compile();

                if (this.Right != null)
                    right = this.Right.Compile();

                Expression e2 = new Expression();
                e2.expressionType = findExpressionType(this.Expression);

                if (e2.expressionType == ExpressionType.etUnknown)
                    throw new ExpressionCompilationException("Der Operator \"" + Expression + "\" konnte nicht aufgelöst werden.");

                // The assignment target is not emitted as code but stored in the set entry's
                // Value, after the right side's code. Example: "$x = 5" gives const 5, then etSet
                // with Value "$x". The target must be a single string constant starting with '$'.
                if (e2.expressionType == ExpressionType.etSet)
                {
                    if (left == null)
                        throw new ExpressionCompilationException("Auf der linken Seite steht kein Ausdruck, dem etwas zugewiesen werden kann!");

                    if (left.Count() != 1 || left[0].expressionType != ExpressionType.etConst)
                        throw new ExpressionCompilationException("Der linken Seite kann nichts zugewiesen werden!");

                    e2.Value = left[0].Value;

                    if (!(e2.Value is string))
                        throw new ExpressionCompilationException("Variablen namen können nicht vom Typ " + (e2.Value == null ? e2.GetType().Name : e2.Value.GetType().Name) + " sein!");

                    if ((e2.Value as string).Length == 0)
                        throw new ExpressionCompilationException("Der Variablenname ist leer!");

                    if ((e2.Value as string)[0] != '$')
                        throw new ExpressionCompilationException("Variablennamen beginnen mit einem \"$\"!");

                    if (right == null)
                        throw new ExpressionCompilationException("Sie weisen \"" + e2.Value + "\" keinen Wert zu!");

                    tmp.AddRange(right);
                }
                else
                {
                    // Other operators carry no value; their operands are emitted left then right
                    // before them, and a unary "!" has only a right side.
                    e2.Value = null;

                    if (left != null)
                        tmp.AddRange(left);

                    if (right != null)
                        tmp.AddRange(right);
                }

                tmp.Add(e2);

                return tmp.ToArray();
            }
        }
    }
}
