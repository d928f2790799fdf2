/*
 * Evaluates a PDF PostScript calculator function, the function type the base class's Create builds
 * from type 4. The constructor decompresses the function stream, removes the outer braces and
 * turns the text into a list of elements once. Each evaluation enters through
 * GetFunctionValueSpecific after the base class has clamped the inputs to Domain. It pushes the
 * inputs onto a stack of doubles, runs the elements in order and returns the stack bottom to top,
 * which the base class then clamps to Range and caches. Booleans are held as 0.5 and -0.5, so a
 * condition can be tested with "greater than zero".
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RallaRen.Objects.PDFFunctions;

namespace RallaRen
{
    /// <summary>
    /// Stateless after construction: each evaluation starts from a new stack built from its inputs,
    /// so only the element list is shared between calls.
    /// </summary>
    internal class PDFPostScriptCalculatorFunction : PDFFunction
    {
        #region Private Members

        /// <summary>
        /// Function text after decoding, with the outer brace pair removed and one trailing space
        /// added.
        /// </summary>
        string m_functionBody = string.Empty;
        /// <summary>
        /// Element list built once in the constructor and reused by every evaluation.
        /// </summary>
        private List<PDFPostScriptElement> m_parsedFunctionBody;

        #endregion

        #region Public Constructors and Destructors

        public PDFPostScriptCalculatorFunction(DictionaryObject functionDictionary, PDFDocument pdfDocument, StreamObject functionObject)
            : base(functionDictionary, pdfDocument)
        {
            // The decompressed stream bytes are read as UTF-8 text, then trimmed so that a leading
            // brace can be detected.
            byte[] buffer = PDFDecompressor.DecompressObject(functionObject, pdfDocument.GetStreamLength(functionObject));

            m_functionBody = Encoding.UTF8.GetString(buffer).Trim();
            // Only the first character is checked, but the last character is removed too, on the
            // assumption that it is the matching closing brace. For example, "{ 2 mul }" becomes "
            // 2 mul ".
            if (m_functionBody.StartsWith("{"))
            {
                m_functionBody = m_functionBody.Substring(1, m_functionBody.Length - 2);
            }

            // The trailing space makes the split produce one empty final word, which the parser
            // drops together with the other empty words.
            m_functionBody = m_functionBody.Trim() + " ";
            m_parsedFunctionBody = ParseFunctionBody(m_functionBody);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Lowercasing makes operator matching case-insensitive. Splitting on spaces, tabs and line
        /// breaks gives words. Braces stuck to a word are then split off, so "{dup" becomes "{" and
        /// "dup", and "mul}" becomes "mul" and "}".
        /// </summary>
        private List<PDFPostScriptElement> ParseFunctionBody(string bodyText)
        {
            bodyText = bodyText.ToLower();
            List<string> functionBody = new List<string>(bodyText.Split(new char[] { ' ', '\t', '\r', '\n' }));

            for (int i = 0; i < functionBody.Count; i++)
            {
                string element = functionBody[i];
                // After a "{" is inserted, the remainder moves to the next index and is checked
                // again on the next pass, so "{{x" splits all the way. A split-off "}" is inserted
                // after the word and is only one character long, so it is not split again.
                if (element.StartsWith("{") && element.Length > 1)
                {
                    functionBody.Insert(i, "{");
                    functionBody[i + 1] = element.Substring(1);
                }
                else if (element.EndsWith("}") && element.Length > 1)
                {
                    functionBody.Insert(i + 1, "}");
                    functionBody[i] = element.Substring(0, element.Length - 1);
                }

                if (element.Contains("\n"))
                {
                    functionBody[i] = element.Trim(new char[2] { '\n', '\n' });
                }
            }

            // Empty words from repeated separators are skipped here. Every other word must be an
            // operator, a brace or a number, because ParseElement throws on anything else.
            List<PDFPostScriptElement> parsedFunction = new List<PDFPostScriptElement>();
            foreach (string element in functionBody)
            {
                if (!string.IsNullOrEmpty(element))
                {
                    parsedFunction.Add(ParseElement(element));
                }
            }

            return parsedFunction;
        }

        /// <summary>
        /// Stack&lt;double&gt; built from an array pushes the elements in order, so the last input
        /// ends up on top. Inputs 0.2 and 0.7 give 0.7 on top.
        /// </summary>
        private static double[] ParsePostscriptFunction(List<PDFPostScriptElement> parsedFunctionBody, double[] inputValues)
        {
            Stack<double> stack = new Stack<double>(inputValues);

            // Brace blocks are collected before their operator: the first block read becomes the
            // if branch and the second the else branch. Both are reset once "if" or "ifelse"
            // consumes them.
            List<PDFPostScriptElement> ifElement = null;
            List<PDFPostScriptElement> elseElement = null;

            for (int i = 0; i < parsedFunctionBody.Count; i++)
            {
                PDFPostScriptElement element = parsedFunctionBody[i];
                // Copies the tokens up to the matching closing brace into a child list, tracking
                // depth so that nested blocks stay whole. The loop stops with i on the closing
                // brace, and the outer loop's increment then steps past it.
                if (element.Token == PDFPostScriptToken.OpeningBrace)
                {
                    List<PDFPostScriptElement> child = new List<PDFPostScriptElement>();
                    i++;
                    for (int depth = 0; i < parsedFunctionBody.Count && (depth > 0 || parsedFunctionBody[i].Token != PDFPostScriptToken.EndingBrace); i++)
                    {
                        if (parsedFunctionBody[i].Token == PDFPostScriptToken.OpeningBrace)
                            depth++;
                        else if (parsedFunctionBody[i].Token == PDFPostScriptToken.EndingBrace)
                            depth--;
                        child.Add(parsedFunctionBody[i]);
                    }

                    if (ifElement == null)
                        ifElement = child;
                    else
                        elseElement = child;
                }
                else if (element.Token == PDFPostScriptToken.If)
                {
                    // The condition is popped first. Only a true branch runs, on the remaining
                    // stack. Stack enumeration goes top first, so Reverse gives a bottom-first
                    // array, and rebuilding the stack from it keeps the original order.
                    if (stack.Pop() > 0)
                    {
                        stack = new Stack<double>(ParsePostscriptFunction(ifElement, stack.Reverse().ToArray()));
                    }

                    ifElement = null;
                }
                else if (element.Token == PDFPostScriptToken.Ifelse)
                {
                    // Unlike "if", failures in either branch, such as popping an empty stack, are
                    // wrapped in UnexpectedErrorException.
                    try
                    {
                        double[] temp;
                        if (stack.Pop() > 0)
                        {
                            temp = ParsePostscriptFunction(ifElement, stack.Reverse().ToArray());
                        }
                        else
                        {
                            temp = ParsePostscriptFunction(elseElement, stack.Reverse().ToArray());
                        }

                        // The recursive result is returned bottom first, so building a new stack
                        // from it restores the same top element.
                        stack = new Stack<double>(temp);
                        ifElement = null;
                        elseElement = null;
                    }
                    catch (Exception ex)
                    {
                        throw new UnexpectedErrorException("PDF calculator function", ex);
                    }
                }
                else
                {
                    ProcessElement(ref stack, element);
                }
            }

            // Build double array from stack.
            double[] resultArray = new double[stack.Count];
            // The loop counter is fixed at the starting count, so popping fills the array from the
            // last slot down. Index 0 ends up holding the bottom item. For a stack of 0.3 under
            // 0.6, the result is [0.3, 0.6].
            for (int i = stack.Count - 1; i >= 0; i--)
            {
                resultArray[i] = stack.Pop();
            }

            return resultArray;
        }

        /// <summary>
        /// Operand order follows the stack: op2 is popped first and is the top value, and op1 is
        /// the one beneath it. Any token not handled below falls to the default case and leaves the
        /// stack unchanged.
        /// </summary>
        private static void ProcessElement(ref Stack<double> stack, PDFPostScriptElement element)
        {
            if (element.HasNumber)
            {
                stack.Push(element.Number);
                return;
            }

            double op1;
            double op2;
            int result;
            bool excharge;

            double[] tempArray;
            int tempCount, tempIndex;

            switch (element.Token)
            {
                case PDFPostScriptToken.Abs:
                    // Nonnegative values are left in place, and only a negative top is replaced by
                    // its absolute value.
                    if (stack.Peek() < 0)
                        stack.Push(Math.Abs(stack.Pop()));
                    break;
                case PDFPostScriptToken.Add:
                    stack.Push(stack.Pop() + stack.Pop());
                    break;
                case PDFPostScriptToken.Atan:
                    // The angle is taken from numerator op1 and denominator op2, converted to
                    // degrees and shifted into 0 to 360. For example, 1 0 gives 90, and -1 0 gives
                    // -90 + 360 = 270.
                    op2 = stack.Pop();
                    op1 = stack.Pop();
                    stack.Push((Math.Atan2(op1, op2) * 180.0 / Math.PI + 360.0) % 360.0);
                    break;
                case PDFPostScriptToken.Ceiling:
                    stack.Push(Math.Ceiling(stack.Pop()));
                    break;
                case PDFPostScriptToken.Cos:
                    // Sin and cos take their argument in degrees, so it is converted to radians
                    // first.
                    stack.Push(Math.Cos(stack.Pop() * Math.PI / 180.0));
                    break;
                case PDFPostScriptToken.Cvi:
                    // The int cast truncates toward zero, so -2.7 becomes -2.
                    stack.Push((int)(stack.Pop()));
                    break;
                // Values are already doubles, so converting to real leaves the stack as it is.
                case PDFPostScriptToken.Cvr:
                    break;
                case PDFPostScriptToken.Div:
                    op2 = stack.Pop();
                    op1 = stack.Pop();
                    stack.Push(op1 / op2);
                    break;
                case PDFPostScriptToken.Exp:
                    op2 = stack.Pop();
                    op1 = stack.Pop();
                    stack.Push(Math.Pow(op1, op2));
                    break;
                case PDFPostScriptToken.Floor:
                    stack.Push(Math.Floor(stack.Pop()));
                    break;
                case PDFPostScriptToken.Idiv:
                    op2 = stack.Pop();
                    op1 = stack.Pop();
                    // Both operands are truncated to int before dividing, so 7.9 2 gives 3. A zero
                    // divisor throws DivideByZeroException.
                    stack.Push((int)op1 / (int)op2);
                    break;
                case PDFPostScriptToken.Ln:
                    stack.Push(Math.Log(stack.Pop()));
                    break;
                case PDFPostScriptToken.Log:
                    stack.Push(Math.Log10(stack.Pop()));
                    break;
                case PDFPostScriptToken.Mod:
                    op2 = stack.Pop();
                    op1 = stack.Pop();
                    stack.Push((int)op1 % (int)op2);
                    break;
                case PDFPostScriptToken.Mul:
                    stack.Push(stack.Pop() * stack.Pop());
                    break;
                case PDFPostScriptToken.Neg:
                    stack.Push(-1.0 * stack.Pop());
                    break;
                case PDFPostScriptToken.Round:
                    stack.Push(Math.Round(stack.Pop()));
                    break;
                case PDFPostScriptToken.Sin:
                    stack.Push(Math.Sin(stack.Pop() * Math.PI / 180.0));
                    break;
                case PDFPostScriptToken.Sqrt:
                    stack.Push(Math.Sqrt(stack.Pop()));
                    break;
                case PDFPostScriptToken.Sub:
                    op2 = stack.Pop();
                    op1 = stack.Pop();
                    stack.Push(op1 - op2);
                    break;
                case PDFPostScriptToken.Truncate:
                    stack.Push(Math.Truncate(stack.Pop()));
                    break;
                case PDFPostScriptToken.And:
                    op2 = stack.Pop();
                    op1 = stack.Pop();
                    // Whether the operation is logical or bitwise is decided from op1 alone. If
                    // op1 is 0.5 or -0.5 the result is a boolean. Otherwise both values are cast
                    // to int and combined bitwise, so 6 3 gives 2.
                    if (op1 == .5 || op1 == -.5)
                    {
                        excharge = op1 == .5 && op2 == .5;
                        stack.Push(excharge ? .5 : -.5);
                    }
                    else
                    {
                        result = (int)op1 & (int)op2;
                        stack.Push(result);
                    }
                    break;
                case PDFPostScriptToken.Bitshift:
                    op2 = stack.Pop();
                    op1 = stack.Pop();
                    // A positive count shifts left, and zero or a negative count shifts right by
                    // its absolute value. For example, 8 -2 gives 2.
                    if (op2 > 0)
                    {
                        stack.Push((int)op1 << (int)op2);
                    }
                    else
                    {
                        stack.Push((int)op1 >> (int)Math.Abs(op2));
                    }
                    break;
                case PDFPostScriptToken.Eq:
                    // Comparison results use the same 0.5 / -0.5 encoding as true and false, so
                    // the "if" and "ifelse" test of greater than zero works on them directly.
                    stack.Push(stack.Pop() == stack.Pop() ? .5 : -.5);
                    break;
                case PDFPostScriptToken.False:
                    stack.Push(-.5);
                    break;
                case PDFPostScriptToken.Gt:
                    op2 = stack.Pop();
                    op1 = stack.Pop();
                    stack.Push(op1 > op2 ? .5 : -.5);
                    break;
                case PDFPostScriptToken.Ge:
                    op2 = stack.Pop();
                    op1 = stack.Pop();
                    stack.Push(op1 >= op2 ? .5 : -.5);
                    break;
                case PDFPostScriptToken.Le:
                    op2 = stack.Pop();
                    op1 = stack.Pop();
                    stack.Push(op1 <= op2 ? .5 : -.5);
                    break;
                case PDFPostScriptToken.Lt:
                    op2 = stack.Pop();
                    op1 = stack.Pop();
                    stack.Push(op1 < op2 ? .5 : -.5);
                    break;
                case PDFPostScriptToken.Ne:
                    stack.Push(stack.Pop() != stack.Pop() ? .5 : -.5);
                    break;
                case PDFPostScriptToken.Not:
                    op1 = stack.Pop();
                    // Logical not flips the sign of 0.5 or -0.5. Any other value gets the bitwise
                    // complement of its int cast, so 5 becomes -6.
                    if (op1 == .5 || op1 == -.5)
                    {
                        stack.Push(-op1);
                    }
                    else
                    {
                        stack.Push(~(int)op1);
                    }
                    break;
                case PDFPostScriptToken.Or:
                    op2 = stack.Pop();
                    op1 = stack.Pop();
                    if (op1 == .5 || op1 == -.5)
                    {
                        excharge = op1 == .5 || op2 == .5;
                        stack.Push(excharge ? .5 : -.5);
                    }
                    else
                    {
                        result = (int)op1 | (int)op2;
                        stack.Push(result);
                    }
                    break;
                case PDFPostScriptToken.True:
                    stack.Push(.5);
                    break;
                case PDFPostScriptToken.Xor:
                    op2 = stack.Pop();
                    op1 = stack.Pop();
                    if (op1 == .5 || op1 == -.5)
                    {
                        excharge = op1 == .5 ^ op2 == .5;
                        stack.Push(excharge ? .5 : -.5);
                    }
                    else
                    {
                        result = (int)op1 ^ (int)op2;
                        stack.Push(result);
                    }
                    break;
                case PDFPostScriptToken.Copy:
                    // Duplicates the top n items and keeps their order. With 1 2 3 on the stack, 2
                    // copy gives 1 2 3 2 3. A count below zero or above the stack depth throws.
                    tempCount = (int)stack.Pop();

                    if (tempCount < 0 || tempCount > stack.Count)
                        throw new Exception("Invalid type4 function");

                    tempArray = new double[tempCount];
                    for (int j = 1; j <= tempCount; j++)
                        tempArray[tempCount - j] = stack.Pop();
                    for (int j = 0; j < tempCount; j++)
                        stack.Push(tempArray[j]);
                    for (int j = 0; j < tempCount; j++)
                        stack.Push(tempArray[j]);

                    break;
                case PDFPostScriptToken.Dup:
                    // Peek leaves the top in place, so pushing it again duplicates it. An empty
                    // stack throws InvalidOperationException.
                    stack.Push(stack.Peek());
                    break;
                case PDFPostScriptToken.Exch:
                    op1 = stack.Pop();
                    op2 = stack.Pop();
                    stack.Push(op1);
                    stack.Push(op2);
                    break;
                case PDFPostScriptToken.Index:
                    // Copies the item n places below the top, where 0 is the top itself. With 1 2
                    // 3 on the stack, 1 index pops 3 and 2, pushes them back in order and then
                    // pushes 2, giving 1 2 3 2. n must be less than the depth remaining after the
                    // count is popped.
                    tempCount = (int)stack.Pop();

                    if (tempCount < 0 || tempCount >= stack.Count)
                        throw new Exception("Invalid type4 function");

                    tempArray = new double[tempCount + 1];
                    for (int j = 0; j <= tempCount; j++)
                        tempArray[j] = stack.Pop();
                    for (int j = tempCount; j >= 0; j--)
                        stack.Push(tempArray[j]);

                    stack.Push(tempArray[tempCount]);

                    break;
                case PDFPostScriptToken.Pop:
                    stack.Pop();
                    break;
                case PDFPostScriptToken.Roll:
                    // The shift j is popped before the count n. Zero items is a no-op. The shift
                    // is reduced modulo n, and values of zero or below are moved into 1..n. A full
                    // rotation of n pushes the items back unchanged.
                    tempIndex = (int)stack.Pop();
                    tempCount = (int)stack.Pop();

                    if (tempCount < 0 || tempCount > stack.Count)
                        throw new Exception("Invalid type4 function");

                    if (tempCount == 0)
                        break;

                    tempIndex = tempIndex % tempCount;
                    if (tempIndex <= 0)
                        tempIndex += tempCount;

                    // tempArray[0] holds the top item. The first j items popped are pushed back
                    // first, so they end up at the bottom of the rolled group. For example, a b c
                    // with 3 1 roll gives c a b, and 3 -1 roll turns -1 into 2 and gives b c a.
                    tempArray = new double[tempCount];
                    for (int j = 0; j < tempCount; j++)
                        tempArray[j] = stack.Pop();
                    for (int j = tempIndex - 1; j >= 0; j--)
                        stack.Push(tempArray[j]);
                    for (int j = tempCount - 1; j >= tempIndex; j--)
                        stack.Push(tempArray[j]);

                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// By the time this runs, the base class has already clamped the inputs to Domain. The
        /// returned values are clamped to Range and cached there.
        /// </summary>
        protected override double[] GetFunctionValueSpecific(double[] inputValues)
        {
            return ParsePostscriptFunction(m_parsedFunctionBody, inputValues);
        }

        /// <summary>
        /// Words arrive already lowercased, so each case matches any spelling of the operator.
        /// </summary>
        private PDFPostScriptElement ParseElement(string word)
        {
            switch (word)
            {
                #region Arithmetic Operators
                case "abs":
                    return new PDFPostScriptElement(PDFPostScriptToken.Abs);
                case "add":
                    return new PDFPostScriptElement(PDFPostScriptToken.Add);
                case "atan":
                    return new PDFPostScriptElement(PDFPostScriptToken.Atan);
                case "ceiling":
                    return new PDFPostScriptElement(PDFPostScriptToken.Ceiling);
                case "cos":
                    return new PDFPostScriptElement(PDFPostScriptToken.Cos);
                case "cvi":
                    return new PDFPostScriptElement(PDFPostScriptToken.Cvi);
                case "cvr":
                    return new PDFPostScriptElement(PDFPostScriptToken.Cvr);
                case "div":
                    return new PDFPostScriptElement(PDFPostScriptToken.Div);
                case "exp":
                    return new PDFPostScriptElement(PDFPostScriptToken.Exp);
                case "floor":
                    return new PDFPostScriptElement(PDFPostScriptToken.Floor);
                case "idiv":
                    return new PDFPostScriptElement(PDFPostScriptToken.Idiv);
                case "ln":
                    return new PDFPostScriptElement(PDFPostScriptToken.Ln);
                case "log":
                    return new PDFPostScriptElement(PDFPostScriptToken.Log);
                case "mod":
                    return new PDFPostScriptElement(PDFPostScriptToken.Mod);
                case "mul":
                    return new PDFPostScriptElement(PDFPostScriptToken.Mul);
                case "neg":
                    return new PDFPostScriptElement(PDFPostScriptToken.Neg);
                case "round":
                    return new PDFPostScriptElement(PDFPostScriptToken.Round);
                case "sin":
                    return new PDFPostScriptElement(PDFPostScriptToken.Sin);
                case "sqrt":
                    return new PDFPostScriptElement(PDFPostScriptToken.Sqrt);
                case "sub":
                    return new PDFPostScriptElement(PDFPostScriptToken.Sub);
                case "truncate":
                    return new PDFPostScriptElement(PDFPostScriptToken.Truncate);
                #endregion

                #region Relational, Boolean and Bitwise operators
                case "and":
                    return new PDFPostScriptElement(PDFPostScriptToken.And);
                case "bitshift":
                    return new PDFPostScriptElement(PDFPostScriptToken.Bitshift);
                case "eq":
                    return new PDFPostScriptElement(PDFPostScriptToken.Eq);
                case "false":
                    return new PDFPostScriptElement(PDFPostScriptToken.False);
                case "gt":
                    return new PDFPostScriptElement(PDFPostScriptToken.Gt);
                case "ge":
                    return new PDFPostScriptElement(PDFPostScriptToken.Ge);
                case "le":
                    return new PDFPostScriptElement(PDFPostScriptToken.Le);
                case "lt":
                    return new PDFPostScriptElement(PDFPostScriptToken.Lt);
                case "ne":
                    return new PDFPostScriptElement(PDFPostScriptToken.Ne);
                case "not":
                    return new PDFPostScriptElement(PDFPostScriptToken.Not);
                case "or":
                    return new PDFPostScriptElement(PDFPostScriptToken.Or);
                case "true":
                    return new PDFPostScriptElement(PDFPostScriptToken.True);
                case "xor":
                    return new PDFPostScriptElement(PDFPostScriptToken.Xor);
                #endregion

                #region Stack Operators
                case "copy":
                    return new PDFPostScriptElement(PDFPostScriptToken.Copy);
                case "dup":
                    return new PDFPostScriptElement(PDFPostScriptToken.Dup);
                case "exch":
                    return new PDFPostScriptElement(PDFPostScriptToken.Exch);
                case "index":
                    return new PDFPostScriptElement(PDFPostScriptToken.Index);
                case "pop":
                    return new PDFPostScriptElement(PDFPostScriptToken.Pop);
                case "roll":
                    return new PDFPostScriptElement(PDFPostScriptToken.Roll);
                #endregion

                #region Control operators

                case "if":
                    return new PDFPostScriptElement(PDFPostScriptToken.If);
                case "ifelse":
                    return new PDFPostScriptElement(PDFPostScriptToken.Ifelse);
                case "{":
                    return new PDFPostScriptElement(PDFPostScriptToken.OpeningBrace);
                case "}":
                    return new PDFPostScriptElement(PDFPostScriptToken.EndingBrace);
                #endregion
                default:

                    double result;
                    // Numbers are parsed with the invariant culture, so "0.5" reads the same in
                    // every locale, and NumberStyles.Float also accepts forms such as "1e3" and
                    // "-.25". Any word that is neither an operator nor a number throws, which
                    // stops construction of the function.
                    if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                    {
                        return new PDFPostScriptElement(result);
                    }
                    throw new Exception("Error parsing type4 function");

            }

        }
        #endregion
    }
}
