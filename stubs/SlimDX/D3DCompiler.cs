// Stand-in for SlimDX.D3DCompiler (the shader compiler is not to be had here): it reads the effect
// file's text and keeps the names of its techniques and variables, for the stand-in effect.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace SlimDX.D3DCompiler
{
    [Flags]
    public enum ShaderFlags { None = 0 }
    [Flags]
    public enum EffectFlags { None = 0 }

    public class ShaderSignature { }

    public class CompilationException : Exception
    {
        public CompilationException(string message) : base(message) { }
    }

    public class ShaderBytecode : IDisposable
    {
        internal readonly HashSet<string> Techniques = new HashSet<string>();
        internal readonly HashSet<string> Variables = new HashSet<string>();

        /// <summary>
        /// Techniques are the technique10/technique11 blocks; variables are the declarations at
        /// the top level and inside cbuffers. A file whose braces do not pair up fails.
        /// </summary>
        public static ShaderBytecode CompileFromFile(string fileName, string profile, ShaderFlags shaderFlags, EffectFlags effectFlags)
        {
            string text = Regex.Replace(File.ReadAllText(fileName), @"//[^\n]*|/\*[\s\S]*?\*/", " ");
            if (text.Split('{').Length != text.Split('}').Length)
                throw new CompilationException(fileName + ": the braces do not pair up.");

            ShaderBytecode code = new ShaderBytecode();
            foreach (Match m in Regex.Matches(text, @"\btechnique1[01]\s+(\w+)"))
                code.Techniques.Add(m.Groups[1].Value);

            string top = Regex.Replace(text, @"\bcbuffer\s+\w+\s*(:\s*register\s*\([^)]*\)\s*)?\{([^{}]*)\}", "$2");
            for (string last = null; last != top; )
            {
                last = top;
                top = Regex.Replace(top, @"\{[^{}]*\}", " ");
            }
            foreach (Match m in Regex.Matches(top, @"\b(?!struct\b)\w+(<[^>]*>)?\s+(\w+)\s*(\[\d*\])?\s*(:\s*\w+(\s*\([^)]*\))?)?\s*(=[^;]*)?;"))
                code.Variables.Add(m.Groups[2].Value);
            return code;
        }

        public void Dispose() { }
    }
}
