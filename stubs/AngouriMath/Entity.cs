// Plain stand-in for the AngouriMath computer-algebra library (not served here), covering only the
// members that src/Services/FormulaSolverService.cs calls: an expression tree that can substitute
// variables and evaluate itself to a real number. It does no symbolic algebra.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AngouriMath
{
    /// <summary>An expression: a number, a variable, or an operator/function applied to others.</summary>
    public abstract class Entity
    {
        /// <summary>Lets a plain double stand where an Entity is expected (Substitute(name, 2.5)).</summary>
        public static implicit operator Entity(double value) => new Number(value);

        public static Entity operator -(Entity left, Entity right) => new Call("-", left, right);

        /// <summary>Returns a copy in which every occurrence of the variable is replaced by value.</summary>
        public Entity Substitute(Variable x, Entity value) => Replace(x.Name, value);

        /// <summary>
        /// Computes the value as a real Number. Throws when a variable is still free, on division by
        /// zero, for an unknown function, or when the result is not a finite real number (for
        /// example sqrt(-1) or 0^-1).
        /// </summary>
        public Entity EvalNumerical()
        {
            double v = Compute();
            if (double.IsNaN(v) || double.IsInfinity(v))
                throw new ArithmeticException("The expression has no finite real value: " + ToString());
            return new Number(v);
        }

        internal abstract Entity Replace(string name, Entity value);

        internal abstract double Compute();

        /// <summary>A real number. Imaginary is always 0 here.</summary>
        public sealed class Number : Entity
        {
            public Number(double value) { Real = value; }

            public double Real { get; }

            public double Imaginary => 0.0;

            public static explicit operator double(Number n) => n.Real;

            internal override Entity Replace(string name, Entity value) => this;

            internal override double Compute() => Real;

            public override string ToString() => Real.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>A named unknown. A string converts to it implicitly.</summary>
        public sealed class Variable : Entity
        {
            public Variable(string name)
            {
                if (string.IsNullOrEmpty(name)) throw new ArgumentException("A variable needs a name.", nameof(name));
                Name = name;
            }

            public string Name { get; }

            public static implicit operator Variable(string name) => new Variable(name);

            internal override Entity Replace(string name, Entity value) =>
                string.Equals(Name, name, StringComparison.Ordinal) ? value : this;

            internal override double Compute() =>
                throw new InvalidOperationException("Variable '" + Name + "' has no value.");

            public override string ToString() => Name;
        }

        /// <summary>
        /// A list of entities. Only declared so callers can test for it; nothing in this stand-in
        /// produces one.
        /// </summary>
        public sealed class Matrix : Entity
        {
            internal Matrix(IEnumerable<Entity> items) { DirectChildren = items.ToList(); }

            public IReadOnlyList<Entity> DirectChildren { get; }

            internal override Entity Replace(string name, Entity value) =>
                new Matrix(DirectChildren.Select(c => c.Replace(name, value)));

            internal override double Compute() =>
                throw new NotSupportedException("A matrix has no single numeric value.");

            public override string ToString() => "[" + string.Join(", ", DirectChildren) + "]";
        }

        /// <summary>
        /// An operator ("+", "-", "*", "/", "^", "neg") or a one-argument function ("sin", "sqrt", ...)
        /// applied to its arguments.
        /// </summary>
        internal sealed class Call : Entity
        {
            internal Call(string op, params Entity[] args) { Op = op; Args = args; }

            internal string Op { get; }

            internal Entity[] Args { get; }

            internal override Entity Replace(string name, Entity value) =>
                new Call(Op, Args.Select(a => a.Replace(name, value)).ToArray());

            internal override double Compute()
            {
                double a = Args[0].Compute();
                if (Args.Length == 2)
                {
                    double b = Args[1].Compute();
                    switch (Op)
                    {
                        case "+": return a + b;
                        case "-": return a - b;
                        case "*": return a * b;
                        case "/":
                            if (b == 0) throw new DivideByZeroException();
                            return a / b;
                        case "^": return Math.Pow(a, b);
                    }
                }
                else
                {
                    switch (Op)
                    {
                        case "neg": return -a;
                        case "sin": return Math.Sin(a);
                        case "cos": return Math.Cos(a);
                        case "tan": return Math.Tan(a);
                        case "cot": return 1.0 / Math.Tan(a);
                        case "sec": return 1.0 / Math.Cos(a);
                        case "csc": return 1.0 / Math.Sin(a);
                        case "arcsin": return Math.Asin(a);
                        case "arccos": return Math.Acos(a);
                        case "arctan": return Math.Atan(a);
                        case "sqrt": return Math.Sqrt(a);
                        case "ln": return Math.Log(a);
                        case "log": return Math.Log10(a);
                        case "abs": return Math.Abs(a);
                        case "exp": return Math.Exp(a);
                    }
                }
                throw new NotSupportedException("Unknown operation '" + Op + "'.");
            }

            public override string ToString()
            {
                if (Args.Length == 2) return "(" + Args[0] + " " + Op + " " + Args[1] + ")";
                if (Op == "neg") return "-(" + Args[0] + ")";
                return Op + "(" + Args[0] + ")";
            }
        }
    }
}
