using System;

namespace UserScript.ExpressionParsing
{
    /// <summary>
    /// Thrown when no public method of the executor fits a function call by name, count and types.
    /// </summary>
    public class FunctionNotFoundException : Exception
    {
        public string FunctionName { get; set; }

        public object[] Arguments { get; set; }
    }
}
