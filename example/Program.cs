using System;
using System.Collections.Generic;

namespace UserScript.ExpressionParsing.Example
{
    /// <summary>
    /// A caller adds a function by declaring a public method on a subclass.
    /// </summary>
    internal class ExampleFunctionExecutor : ExpressionFunctionExecutor
    {
        public string upper(string arg)
        {
            return arg.ToUpper();
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Arguments name=value give the identifiers' values (an int where the value parses as
        /// one); each line of standard input is one expression.
        /// </summary>
        private static void Main(string[] args)
        {
            var Values = new Dictionary<string, object>();
            foreach (var arg in args)
            {
                var parts = arg.Split('=', 2);
                int number;
                Values[parts[0]] = int.TryParse(parts[1], out number) ? (object)number : parts[1];
            }
            var Executor = new ExampleFunctionExecutor();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    var result = ExpressionParser.Evaluate(line, (name) => Values.GetValueOrDefault(name), Executor);
                    Console.WriteLine(result ?? "null");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.GetType().Name + ": " + ex.Message);
                }
            }
        }
    }
}
