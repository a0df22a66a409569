// Plain stand-in for the AngouriMath computer-algebra library (not served here), covering only the
// members that src/Services/FormulaSolverService.cs calls: MathS.FromString (a small arithmetic
// parser) and MathS.Equations(...).Solve(...), which is not rebuilt and always throws so the
// service falls back to its own numeric solver.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace AngouriMath
{
    public static class MathS
    {
        /// <summary>
        /// Parses an arithmetic expression: numbers with '.' decimals, names (Latin or Cyrillic letters,
        /// '_' and digits, as FormulaSolverService scans them), + - * / ^ (right-associative), unary
        /// minus, parentheses, implicit multiplication ("2x", "2(x+1)", "(a)(b)", "2 x"), the
        /// functions sin cos tan cot sec csc arcsin arccos arctan sqrt ln log (base 10) abs exp
        /// written with parentheses, the prefix root "√x", and the constants pi, π and e. The
        /// symbols × · ÷ − are read as * * / -. Throws FormatException on anything else.
        /// </summary>
        public static Entity FromString(string expression)
        {
            if (expression == null) throw new ArgumentNullException(nameof(expression));
            return new Parser(expression).ParseAll();
        }

        public static EquationSystem Equations(params Entity[] equations) => new EquationSystem(equations);
    }

    /// <summary>Equations each meant as "expression = 0".</summary>
    public sealed class EquationSystem
    {
        internal EquationSystem(Entity[] equations) { Equations = equations ?? new Entity[0]; }

        public IReadOnlyList<Entity> Equations { get; }

        /// <summary>Symbolic solving is not part of this stand-in: it always throws.</summary>
        public Entity Solve(params Entity.Variable[] variables) =>
            throw new NotSupportedException("Symbolic solving is not available in this AngouriMath stand-in.");
    }

    internal sealed class Parser
    {
        private static readonly HashSet<string> Functions = new HashSet<string>(StringComparer.Ordinal)
        {
            "sin", "cos", "tan", "cot", "sec", "csc", "arcsin", "arccos", "arctan",
            "sqrt", "ln", "log", "abs", "exp"
        };

        private readonly string _s;
        private int _pos;

        internal Parser(string text)
        {
            // Typographic operators the formula editor's symbol panel may insert.
            _s = text.Replace('×', '*').Replace('·', '*').Replace('⋅', '*').Replace('∙', '*')
                     .Replace('÷', '/').Replace('−', '-');
        }

        internal Entity ParseAll()
        {
            Entity e = ParseSum();
            SkipSpaces();
            if (_pos < _s.Length) throw Error("unexpected '" + _s[_pos] + "'");
            return e;
        }

        // sum := product (('+' | '-') product)*
        private Entity ParseSum()
        {
            Entity left = ParseProduct();
            while (true)
            {
                SkipSpaces();
                if (Eat('+')) left = new Entity.Call("+", left, ParseProduct());
                else if (Eat('-')) left = left - ParseProduct();
                else return left;
            }
        }

        // product := unary (('*' | '/' | nothing) power)*
        private Entity ParseProduct()
        {
            Entity left = ParseUnary();
            while (true)
            {
                SkipSpaces();
                if (Eat('*')) left = new Entity.Call("*", left, ParseUnary());
                else if (Eat('/')) left = new Entity.Call("/", left, ParseUnary());
                else if (_pos < _s.Length && StartsPrimary(_s[_pos])) left = new Entity.Call("*", left, ParsePower());
                else return left;
            }
        }

        // unary := ('-' | '+') unary | power
        private Entity ParseUnary()
        {
            SkipSpaces();
            if (Eat('-')) return new Entity.Call("neg", ParseUnary());
            if (Eat('+')) return ParseUnary();
            return ParsePower();
        }

        // power := primary ('^' unary)?   so 2^3^2 = 2^(3^2), 2^-1 works and -x^2 = -(x^2)
        private Entity ParsePower()
        {
            Entity b = ParsePrimary();
            SkipSpaces();
            if (Eat('^')) return new Entity.Call("^", b, ParseUnary());
            return b;
        }

        private Entity ParsePrimary()
        {
            SkipSpaces();
            if (_pos >= _s.Length) throw Error("unexpected end of expression");
            char c = _s[_pos];

            if (Eat('('))
            {
                Entity inner = ParseSum();
                SkipSpaces();
                if (!Eat(')')) throw Error("')' expected");
                return inner;
            }
            if (Eat('√')) return new Entity.Call("sqrt", ParsePower());
            if (Eat('π')) return new Entity.Number(Math.PI);
            if (char.IsDigit(c) || c == '.') return ParseNumber();
            if (IsNameStart(c))
            {
                int start = _pos;
                while (_pos < _s.Length && IsNamePart(_s[_pos])) _pos++;
                string name = _s.Substring(start, _pos - start);
                string lower = name.ToLowerInvariant();

                if (Functions.Contains(lower))
                {
                    SkipSpaces();
                    if (!Eat('(')) throw Error("'(' expected after " + name);
                    Entity arg = ParseSum();
                    SkipSpaces();
                    if (!Eat(')')) throw Error("')' expected");
                    return new Entity.Call(lower, arg);
                }
                if (name == "pi") return new Entity.Number(Math.PI);
                if (name == "e") return new Entity.Number(Math.E);
                return new Entity.Variable(name);
            }
            throw Error("unexpected '" + c + "'");
        }

        private Entity ParseNumber()
        {
            int start = _pos;
            while (_pos < _s.Length && char.IsDigit(_s[_pos])) _pos++;
            if (_pos < _s.Length && _s[_pos] == '.')
            {
                _pos++;
                while (_pos < _s.Length && char.IsDigit(_s[_pos])) _pos++;
            }
            string text = _s.Substring(start, _pos - start);
            if (!double.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double v))
                throw Error("bad number '" + text + "'");
            return new Entity.Number(v);
        }

        // The same name characters FormulaSolverService scans: [A-Za-zА-Яа-яЁё_][A-Za-zА-Яа-яЁё0-9_]*
        private static bool IsNameStart(char c) =>
            (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= 'А' && c <= 'я') || c == 'Ё' || c == 'ё' || c == '_';

        private static bool IsNamePart(char c) => IsNameStart(c) || (c >= '0' && c <= '9');

        private static bool StartsPrimary(char c) =>
            char.IsDigit(c) || c == '.' || c == '(' || c == '√' || c == 'π' || IsNameStart(c);

        private void SkipSpaces()
        {
            while (_pos < _s.Length && char.IsWhiteSpace(_s[_pos])) _pos++;
        }

        private bool Eat(char c)
        {
            if (_pos < _s.Length && _s[_pos] == c) { _pos++; return true; }
            return false;
        }

        private FormatException Error(string what) =>
            new FormatException("Cannot parse \"" + _s + "\" at " + _pos + ": " + what);
    }
}
