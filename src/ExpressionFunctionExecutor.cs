/*
 * Resolves function calls from parsed expressions to public methods of this class by reflection,
 * and hosts the built-in functions those calls can reach. ExecuteFunction gathers the public
 * instance and static methods whose name, with any leading @ removed, matches the requested name,
 * ignoring case. It tries each candidate in turn, binding the evaluated arguments by position and
 * filling trailing optional parameters with their defaults. The first candidate whose parameters
 * accept every argument and leave none over is invoked on this instance. The lookup uses GetType,
 * so public methods a subclass adds become callable functions, and subclasses can override the
 * virtual built-ins.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;

namespace UserScript.ExpressionParsing
{
    public class ExpressionFunctionExecutor
    {
        /// <summary>
        /// Shared instance returned by Default; the constructor is protected, so outside this class
        /// other instances come only from subclasses.
        /// </summary>
        private static readonly ExpressionFunctionExecutor _Default = new ExpressionFunctionExecutor();


        public static ExpressionFunctionExecutor Default
        {
            get { return _Default; }
        }

        protected ExpressionFunctionExecutor() { }

        internal object ExecuteFunction(string FunctionName, object[] Arguments)
        {
            // Candidates include every public method the runtime type exposes, inherited ones too,
            // and the name test uses current-culture case folding, so len, LEN and Len reach the
            // same method.
            var Methods = this.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public).Where((c) => c.Name.TrimStart('@').Equals(FunctionName, StringComparison.CurrentCultureIgnoreCase));

            foreach (var method in Methods)
            {
                // Each candidate gets a fresh enumerator, so binding for every overload starts at
                // the first argument.
                var ArgumentsEnumerator = Arguments.GetEnumerator();

                bool TestSuccess = true;
                List<object> InvokeArguments = new List<object>();
                foreach (var FunParameter in method.GetParameters())
                {
                    if (ArgumentsEnumerator.MoveNext())
                    {
                        // A null argument passes for any parameter. Otherwise the argument's
                        // runtime type must be assignable to the parameter type, with no numeric
                        // conversion: an int argument does not fit a double parameter, so pow
                        // called with two ints binds only to pow(int, int).
                        if (ArgumentsEnumerator.Current == null || (FunParameter.ParameterType.IsAssignableFrom(ArgumentsEnumerator.Current.GetType())))
                        {
                            InvokeArguments.Add(ArgumentsEnumerator.Current);
                            continue;
                        }
                        else
                        {
                            TestSuccess = false;
                            break;
                        }
                    }
                    else if (FunParameter.IsOptional)
                        InvokeArguments.Add(FunParameter.DefaultValue);
                    else
                    {
                        TestSuccess = false;
                        break;
                    }
                }
                // The extra MoveNext rejects a candidate that left arguments unbound; for example
                // if(true, 1, 2, 3) fits neither @if overload.
                if (TestSuccess && !ArgumentsEnumerator.MoveNext())
                    return method.Invoke(this, InvokeArguments.ToArray());
            }
            // Reached when no candidate binds, including when no method has the name at all.
            throw new FunctionNotFoundException
            {
                FunctionName = FunctionName,
                Arguments = Arguments
            };
        }

        /// <summary>
        /// Both branch values are evaluated by the caller before this runs, so the condition only
        /// selects which value is returned.
        /// </summary>
        public virtual object @if(bool op, object t, object f)
        {
            if (!op)
                return f;
            return t;
        }

        /// <summary>
        /// The two-argument form yields null when the condition is false.
        /// </summary>
        public virtual object @if(bool op, object t)
        {
            if (!op)
                return null;
            return t;
        }

        public virtual int len(string arg)
        {
            return arg.Length;
        }


        public virtual bool isBlank(string arg)
        {
            return String.IsNullOrWhiteSpace(arg);
        }

        /// <summary>
        /// Null here makes format fall back to IFormattable.ToString with a null provider, which
        /// uses the current culture, unless a subclass supplies a provider.
        /// </summary>
        public virtual IFormatProvider FormatProvider
        {
            get { return null; }
        }

        /// <summary>
        /// Tries a custom formatter from FormatProvider first, then IFormattable.ToString with the
        /// format string, then plain ToString; with no provider, format(3.5, "0.00") gives the
        /// current culture's rendering of 3.50.
        /// </summary>
        public virtual string format(object arg, string format)
        {
            if (arg == null)
                return null;
            ICustomFormatter formatter = null;
            if (this.FormatProvider != null)
                formatter = (ICustomFormatter)this.FormatProvider.GetFormat(typeof(ICustomFormatter));
            string text = null;
            if (formatter != null)
                text = formatter.Format(format, arg, this.FormatProvider);
            if (text == null && arg is IFormattable)
                text = ((IFormattable)arg).ToString(format, this.FormatProvider);
            else if (text == null && arg != null)
                text = arg.ToString();
            return text;
        }

        public virtual string padleft(string arg, int totalWidth)
        {
            return arg.PadLeft(totalWidth);
        }

        public virtual string padRight(string arg, int totalWidth)
        {
            return arg.PadRight(totalWidth);
        }

        public virtual double pow(double x, double y)
        {
            return Math.Pow(x, y);
        }

        /// <summary>
        /// Lets two int arguments bind, since the double overload rejects them; the result is still
        /// a double.
        /// </summary>
        public virtual double pow(int x, int y)
        {
            return Math.Pow(x, y);
        }
    }
}
