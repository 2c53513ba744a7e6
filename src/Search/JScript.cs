/*
 * Evaluates JScript expressions at run time. On the first Eval call it compiles a small JScript
 * class into an in-memory assembly, then invokes that class's static Eval method through
 * reflection. GetParameters pulls the quoted argument of a call such as eval("...") out of a
 * source string, so the argument can be passed to Eval.
 */
using Microsoft.JScript;
using System;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Velnefen.Search
{
    public static class JScript
    {
        private static Type _evaluatorType;
        private static object _evaluatorInstance;
        private static readonly string _jscriptEvalClass = @"import System;
    class JScriptEvaluator
    {
    public static function Eval(expression : String) : String
    {
    return eval(expression);
    }
    }";

        /// <summary>
        /// Runs once, lazily from Eval; the system.dll reference lets the source's import System
        /// resolve, and because the class has no namespace GetType finds it by its bare name.
        /// </summary>
        private static void Initialize()
        {
            // create JScript provider
            CodeDomProvider v = new JScriptCodeProvider();

            // compile file from memory
            CompilerParameters param = new CompilerParameters();
            // add generated exe to memory too
            param.GenerateInMemory = true;
            param.ReferencedAssemblies.Add("system.dll");

            CompilerResults r = v.CompileAssemblyFromSource(param, new string[] { _jscriptEvalClass });

            Assembly a = r.CompiledAssembly;
            _evaluatorType = a.GetType("JScriptEvaluator");

            // make an instance
            _evaluatorInstance = Activator.CreateInstance(_evaluatorType);
        }

        public static String Eval(String expression)
        {
            if (_evaluatorInstance == null)
                Initialize();

            object ret = _evaluatorType.InvokeMember(
                "Eval",
                BindingFlags.InvokeMethod,
                null,
                _evaluatorInstance,
                new object[] { expression }
                );

            // A null result from the script comes back as null; any other result is converted with
            // ToString.
            return (ret != null) ? ret.ToString() : null;
        }

        public static String GetParameters(string code, string function = "eval")
        {
            string parameter = null;
            string regExpr = string.Format(@"{0}\(\"".*?\""\);", function); // match function(""aaaaa"");
            Regex rx = new Regex(regExpr, RegexOptions.ExplicitCapture);
            Match m = rx.Match(code);
            if (m.Success)
            {
                // Strips the function name, the opening parenthesis and the trailing ); but keeps
                // the quotes. For eval("1+2"); the 12-character match gives Substring(5, 5), which
                // is "1+2" with its quotes. The lazy .*? ends the match at the first "); it finds,
                // and no match returns null.
                parameter = m.Value.Substring(function.Length + 1, m.Value.Length - (function.Length + 3));
            }
            return parameter;
        }
    }
}
