// Stand-in for Microsoft.JScript's JScriptCodeProvider (absent under Mono), for what Velnefen.Search.JScript calls: compiling its evaluator class and evaluating; the evaluation is handed on to Jint.
using System.CodeDom.Compiler;
using System.Reflection;

namespace Microsoft.JScript
{
    /// <summary>
    /// Compiling gives back this assembly, whose JScriptEvaluator is the class that JScript source
    /// declares; no other source is compiled.
    /// </summary>
    public class JScriptCodeProvider : CodeDomProvider
    {
        public override CompilerResults CompileAssemblyFromSource(CompilerParameters options, params string[] sources)
        {
            return new CompilerResults(options.TempFiles) { CompiledAssembly = typeof(JScriptEvaluator).Assembly };
        }

#pragma warning disable 618
        public override ICodeGenerator CreateGenerator() { return null; }
        public override ICodeCompiler CreateCompiler() { return null; }
#pragma warning restore 618
    }
}

/// <summary>
/// The evaluator class: Eval(expression) runs expression as JScript's eval does and answers its
/// value as a string.
/// </summary>
public class JScriptEvaluator
{
    public static string Eval(string expression)
    {
        return new Jint.Engine().Evaluate(expression).ToString();
    }
}
