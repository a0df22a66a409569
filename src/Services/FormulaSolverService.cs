/*
 * Evaluates lines of math text with AngouriMath: it computes single expressions, checks equations
 * by comparing both sides, and solves an equation for one unknown, first symbolically and then by
 * a numeric scan. SolveLines walks the lines in order and carries a context dictionary of variable
 * values, so each line can use names set by earlier lines. FindSingleEquals is the shared first
 * step: it finds the lone '=' that splits a line and so decides between expression, assignment and
 * equation. CollectFreeVariables and IsUnfilledFormula read lines without evaluating them, using
 * the same identifier pattern and the same reserved function names. The class keeps no state
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using AngouriMath;

namespace PelsaTor.Services
{
    public static class FormulaSolverService
    {
        /// <summary>
        /// Вычисляет математическое выражение и возвращает результат как double.
        /// </summary>
        /// <param name="expression">Выражение для вычисления, например "2 * 3.14" или "sin(pi/2)". Может содержать переменные.</param>
        /// <param name="variables">Словарь переменных для подстановки (опционально)</param>
        /// <returns>Результат вычисления или null, если выражение невалидно или не может быть вычислено</returns>
        public static double? Evaluate(string expression, Dictionary<string, double>? variables = null)
        {
            // Null, empty or whitespace input gives null before any parsing; callers read null as
            // "cannot be computed".
            if (string.IsNullOrWhiteSpace(expression))
                return null;

            // Every exception from parsing, substitution or evaluation ends in the outer catch as
            // null, so Evaluate does not throw on bad input.
            try
            {
                // Заменяем запятую на точку для корректного парсинга (в русской локали разделитель десятичных – запятая)
                string normalizedExpression = expression.Replace(',', '.');

                // Если выражение — уравнение, вычисляем только его правую часть ("y=2+3" → "2+3").
                // Пустая правая часть или '=' в начале строки дают null.
                int eqIndex = FindSingleEquals(normalizedExpression);
                // A positive index means exactly one lone '=' that is not at the start. For
                // example "y = 2,5+1" becomes "y = 2.5+1", eqIndex is 2 and rhs is "2.5+1"; the
                // left side is dropped unchecked. With two or more lone '=' signs the index is -1,
                // and the whole string goes to the parser.
                if (eqIndex > 0)
                {
                    string rhs = normalizedExpression.Substring(eqIndex + 1).Trim();
                    if (string.IsNullOrEmpty(rhs)) return null;
                    normalizedExpression = rhs;
                }
                else if (eqIndex == 0)
                {
                    // Index 0 means the text starts with '=', as in "=5", so there is no left
                    // side.
                    return null;
                }

                // Парсим выражение через AngouriMath
                Entity entity = MathS.FromString(normalizedExpression);

                // Подставляем переменные, если они есть
                if (variables != null && variables.Count > 0)
                {
                    // Each pair replaces the named symbol with its number before EvalNumerical, so
                    // the result can be numeric only once every name in the expression has a
                    // value.
                    foreach (var variable in variables)
                    {
                        entity = entity.Substitute(variable.Key, variable.Value);
                    }
                }

                // Вычисляем численное значение
                dynamic numericalResult = entity.EvalNumerical();

                // The numeric result is read through dynamic. If it exposes Imaginary and Real it
                // is handled as a complex number; a missing member raises RuntimeBinderException,
                // which is handled by the catch below.
                try
                {
                    // AngouriMath возвращает комплексные числа. Проверяем мнимую часть.
                    if (Math.Abs((double)numericalResult.Imaginary) > 1e-10)
                    {
                        // A value such as 0 + 2i has an imaginary part above 1e-10, so it is
                        // rejected as null instead of returning only its real part.
                        return null; // Комплексное число, не вычисляем
                    }
                    // An imaginary residue of at most 1e-10 is treated as rounding noise, and the
                    // real part is returned.
                    return (double)numericalResult.Real;
                }
                catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                {
                    // Если это не Complex (например, Number), пробуем привести напрямую
                    try
                    {
                        // Fallback: the entity is evaluated again and cast through Entity.Number
                        // to double; any failure here gives null.
                        return (double)(Entity.Number)(entity.EvalNumerical());
                    }
                    catch
                    {
                        return null; // Возвращаем null вместо исключения
                    }
                }
            }
            catch (Exception)
            {
                // Если не удалось вычислить (например, нужны переменные), возвращаем null
                return null;
            }
        }

        /// <summary>
        /// Возвращает позицию единственного «одиночного» знака '=' — не части «==» / «!=» / «&lt;=» / «&gt;=».
        /// Если таких знаков не ровно один — возвращает -1.
        /// </summary>
        private static int FindSingleEquals(string s)
        {
            // count holds the number of lone '=' signs; where holds the position of the last one
            // found.
            int count = 0;
            int where = -1;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '=') continue;
                // An '=' preceded by '=', '<', '>' or '!' is the second character of "==", "<=",
                // ">=" or "!=", so it is skipped.
                bool isDouble = i > 0 && "=<>!".IndexOf(s[i - 1]) >= 0;
                if (isDouble) continue;
                // An '=' followed by '=' is the first half of "=="; for "a==b" both characters are
                // skipped and the count stays 0.
                if (i + 1 < s.Length && s[i + 1] == '=') continue;
                count++;
                where = i;
            }
            // Only exactly one lone '=' gives a position. For example "x+1 = 3" gives 4, while
            // "a=b=c" (two) and "a==b" (none) give -1.
            return count == 1 ? where : -1;
        }

        /// <summary>
        /// Проверяет, является ли выражение уравнением (содержит одиночный знак '=' и левая часть — не простое имя).
        /// </summary>
        /// <param name="expression">Проверяемое выражение</param>
        /// <returns>True, если выражение является уравнением</returns>
        public static bool IsEquation(string? expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
                return false;

            // Заменяем запятую на точку для корректного парсинга
            string normalizedExpression = expression.Replace(',', '.');
            int eqIndex = FindSingleEquals(normalizedExpression);
            // -1 (no lone '=' or several) and 0 (leading '=') are not equations.
            if (eqIndex <= 0)
                return false;

            // Если левая часть — простое имя, это присваивание, а не уравнение.
            string lhs = normalizedExpression.Substring(0, eqIndex).Trim();
            // A left side that is a single name, such as "доход" or "x_1", means an assignment and
            // returns false; "2*x = 6" returns true. The name may start with a Latin or Cyrillic
            // letter (including Ё/ё) or '_', and digits may follow.
            return !Regex.IsMatch(lhs, @"^[A-Za-zА-Яа-яЁё_][A-Za-zА-Яа-яЁё0-9_]*$");
        }

        /// <summary>
        /// Проверяет уравнение, вычисляя левую и правую части отдельно.
        /// </summary>
        /// <param name="expression">Уравнение для проверки</param>
        /// <param name="variables">Словарь переменных для подстановки (опционально)</param>
        /// <returns>Кортеж (левая часть, правая часть, равны ли)</returns>
        public static (double leftValue, double rightValue, bool isEqual) CheckEquation(string expression, Dictionary<string, double>? variables = null)
        {
            // Unlike Evaluate, this method throws instead of returning null; SolveLines catches
            // the exception and turns it into error text.
            if (string.IsNullOrWhiteSpace(expression))
                throw new ArgumentException("Пустое выражение");

            // Заменяем запятую на точку для корректного парсинга
            string normalizedExpression = expression.Replace(',', '.');

            int eqIndex = FindSingleEquals(normalizedExpression);

            if (eqIndex <= 0)
                throw new ArgumentException("Не уравнение (нет единственного знака '=')");

            // Both sides are trimmed after the comma has become '.', and the '=' itself belongs to
            // neither side.
            string leftPart = normalizedExpression.Substring(0, eqIndex).Trim();
            string rightPart = normalizedExpression.Substring(eqIndex + 1).Trim();

            // Вычисляем обе части (без подстановки "=" в выражение)
            double? leftValue = EvaluateWithoutEquation(leftPart, variables);
            // Each side goes through EvaluateWithoutEquation, so a side is never split again at an
            // '='.
            double? rightValue = EvaluateWithoutEquation(rightPart, variables);

            // If either side cannot be computed, the message shows which one by printing "null"
            // for it.
            if (!leftValue.HasValue || !rightValue.HasValue)
                throw new InvalidOperationException($"Не удалось вычислить: LHS={leftValue?.ToString() ?? "null"}, RHS={rightValue?.ToString() ?? "null"}");

            // Проверяем равенство с учетом погрешности
            double diff = Math.Abs(leftValue.Value - rightValue.Value);
            // The tolerance is relative, with a floor. For 1000000 against 1000000.0005 it is 1e-9
            // × 1e6 = 1e-3, so the difference of 5e-4 counts as equal. For 0 against 1e-10 the
            // floor gives 1e-9, which also counts as equal.
            double tolerance = 1e-9 * Math.Max(1.0, Math.Max(Math.Abs(leftValue.Value), Math.Abs(rightValue.Value)));

            bool isEqual = diff <= tolerance;

            // Both values are returned even when the sides differ, so the caller can show them.
            return (leftValue.Value, rightValue.Value, isEqual);
        }

        /// <summary>
        /// Вспомогательный метод для вычисления выражения без "=" в строке
        /// </summary>
        private static double? EvaluateWithoutEquation(string expression, Dictionary<string, double>? variables)
        {
            // Follows the same path as Evaluate minus the comma and '=' handling, which the caller
            // has already done; any exception gives null.
            try
            {
                Entity entity = MathS.FromString(expression);

                if (variables != null && variables.Count > 0)
                {
                    foreach (var variable in variables)
                        entity = entity.Substitute(variable.Key, variable.Value);
                }

                dynamic numericalResult = entity.EvalNumerical();

                try
                {
                    // The same 1e-10 imaginary limit as in Evaluate applies, so CheckEquation
                    // rejects the same complex results.
                    if (Math.Abs((double)numericalResult.Imaginary) > 1e-10)
                        return null;
                    return (double)numericalResult.Real;
                }
                catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                {
                    try { return (double)(Entity.Number)(entity.EvalNumerical()); }
                    catch { return null; }
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Решает уравнение относительно рассчитываемой переменной.
        /// </summary>
        /// <param name="expression">Уравнение для решения (например, "x + 5 = 10")</param>
        /// <param name="variable">Переменная, относительно которой нужно решить (например, "x")</param>
        /// <param name="knownVariables">Известные переменные в уравнении (опционально)</param>
        /// <returns>Отсортированный список вещественных корней или пустой список, если решений нет.</returns>
        public static List<double> SolveEquation(string expression, string variable, Dictionary<string, double>? knownVariables = null)
        {
            // This list is returned, still empty, on every early exit; an empty list means no real
            // solution was found.
            var results = new List<double>();

            if (string.IsNullOrWhiteSpace(expression) || string.IsNullOrWhiteSpace(variable))
                return results;

            try
            {
                string normalizedExpression = expression.Replace(',', '.');

                int eqIndex = FindSingleEquals(normalizedExpression);

                // An equation needs a lone '=' that is not at the start; anything else yields no
                // roots.
                if (eqIndex <= 0)
                    return results;

                string leftPart = normalizedExpression.Substring(0, eqIndex).Trim();
                string rightPart = normalizedExpression.Substring(eqIndex + 1).Trim();

                Entity leftEntity;
                // Each side is parsed in its own try, so a parse failure returns an empty list
                // instead of throwing.
                try
                {
                    leftEntity = MathS.FromString(leftPart);
                }
                catch (Exception) { return results; }

                Entity rightEntity;
                try
                {
                    rightEntity = MathS.FromString(rightPart);
                }
                catch (Exception) { return results; }

                if (knownVariables != null)
                {
                    foreach (var kv in knownVariables)
                    {
                        // The variable being solved for is skipped even if the context holds a
                        // value for it, so it stays a symbol for Solve to work on.
                        if (string.Equals(kv.Key, variable, StringComparison.Ordinal)) continue;

                        // A failed substitution is ignored, and that name stays symbolic in both
                        // sides.
                        try
                        {
                            leftEntity = leftEntity.Substitute(kv.Key, kv.Value);
                            rightEntity = rightEntity.Substitute(kv.Key, kv.Value);
                        }
                        catch
                        {
                        }
                    }
                }

                // Moves everything to one side: "x + 5 = 10" becomes (x + 5) - (10), and the roots
                // of that difference are the solutions.
                var equationEntity = leftEntity - rightEntity;

                try
                {
                    // One equation and one variable are passed; the string variable is converted
                    // to Entity.Variable in the array initializer.
                    var solveResult = MathS.Equations(new Entity[] { equationEntity }).Solve(new Entity.Variable[] { variable });

                    bool addedAny = false;
                    // For a Matrix result, each direct child is tried as a root. addedAny becomes
                    // true even when no child is real, so the matrix itself is not also passed to
                    // AddRootIfReal.
                    if (solveResult is Entity.Matrix solveMatrix)
                    {
                        foreach (Entity solution in solveMatrix.DirectChildren)
                        {
                            AddRootIfReal(solution, results);
                        }
                        addedAny = true;
                    }

                    if (!addedAny)
                    {
                        // A result that is not a Matrix is tried as a single root.
                        AddRootIfReal(solveResult, results);
                    }
                }
                catch (Exception)
                {
                }

                // The numeric fallback runs whenever the symbolic step gave no real root,
                // including when the solver threw or found only complex roots.
                if (results.Count == 0)
                {
                    results = SolveNumerically(equationEntity, variable);
                }

                // The roots are sorted ascending, so SolveLines' roots[0] is the smallest root.
                results.Sort();

                return results;
            }
            catch (Exception)
            {
                return results;
            }
        }

        private static List<double> SolveNumerically(Entity expr, string variable)
        {
            var roots = new List<double>();

            // First the expression is tried as a linear function through f(0) and f(1). For x + 5
            // - 10: f(0) = -5, f(1) = -4, d = 1, xLin = 5, and f(5) = 0, so [5] is returned at
            // once.
            double fa = EvalAt(expr, variable, 0);
            double fb = EvalAt(expr, variable, 1);

            if (!double.IsNaN(fa) && !double.IsNaN(fb))
            {
                double d = fb - fa;
                // A near-zero slope skips the linear guess, which would otherwise divide by almost
                // nothing.
                if (Math.Abs(d) > 1e-12)
                {
                    double xLin = -fa / d;
                    // The guess is kept only if its residual is below 1e-6; for a nonlinear
                    // expression the line through two points usually misses, and the scan below
                    // runs.
                    if (Math.Abs(EvalAt(expr, variable, xLin)) < 1e-6)
                    {
                        roots.Add(xLin);
                        return roots;
                    }
                }
            }

            // Scans [-1000, 1000) in 4000 steps of 0.5. Only roots inside this range can be found,
            // and within one step only a sign change is detected.
            for (double x = -1000.0; x < 1000.0; x += 0.5)
            {
                double x2 = x + 0.5;

                double y1 = EvalAt(expr, variable, x);
                double y2 = EvalAt(expr, variable, x2);

                // A step where either end cannot be computed or has a complex value (NaN from
                // EvalAt) is skipped.
                if (double.IsNaN(y1) || double.IsNaN(y2)) continue;

                // A strict sign change with neither end exactly zero brackets a root, which
                // Bisection narrows down.
                if (y1 != 0 && y2 != 0 && Math.Sign(y1) != Math.Sign(y2))
                {
                    double root = Bisection(expr, variable, x, x2);
                    if (!double.IsNaN(root))
                    {
                        bool exists = false;
                        foreach (var r in roots)
                        {
                            // A root within 1e-6 of one already found is treated as the same root.
                            if (Math.Abs(r - root) < 1e-6) { exists = true; break; }
                        }
                        if (!exists) roots.Add(root);
                    }
                }
                else
                {
                    // With no sign change, only the left end is tested for a zero. A zero at x2 is
                    // caught on the next step, when x2 becomes x. This is also how a root where
                    // the sign does not change, such as x*x at 0, is found, because 0 lies on the
                    // grid.
                    if (Math.Abs(y1) < 1e-10)
                    {
                        bool exists = false;
                        foreach (var r in roots)
                        {
                            if (Math.Abs(r - x) < 1e-6) { exists = true; break; }
                        }
                        if (!exists) roots.Add(x);
                    }
                }
            }

            return roots;
        }

        private static double EvalAt(Entity expr, string variable, double x)
        {
            try
            {
                // Substitutes the number, evaluates, and returns NaN for an imaginary part above
                // 1e-9 or for any exception.
                Entity instance = expr.Substitute(variable, x);
                dynamic numericalResult = instance.EvalNumerical();

                try
                {
                    if (Math.Abs((double)numericalResult.Imaginary) > 1e-9)
                        return double.NaN;
                    return (double)numericalResult.Real;
                }
                catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                {
                    // If this cast fails, the outer catch turns the failure into NaN.
                    return (double)(Entity.Number)instance.EvalNumerical();
                }
            }
            catch
            {
                return double.NaN;
            }
        }

        private static double Bisection(Entity expr, string variable, double a, double b)
        {
            double fa = EvalAt(expr, variable, a);
            double fb = EvalAt(expr, variable, b);

            // Bisection needs computable values of opposite sign at both ends; otherwise it
            // returns NaN and the caller skips the interval.
            if (double.IsNaN(fa) || double.IsNaN(fb)) return double.NaN;
            if (Math.Sign(fa) == Math.Sign(fb)) return double.NaN;

            // 100 halvings shrink a 0.5-wide interval to 0.5 / 2^100, far below double precision,
            // so the loop ends at the resolution limit or earlier on a near-zero value.
            for (int i = 0; i < 100; i++)
            {
                double mid = (a + b) / 2.0;
                double fm = EvalAt(expr, variable, mid);

                // A midpoint that cannot be computed gives up on the whole interval.
                if (double.IsNaN(fm)) return double.NaN;

                if (Math.Abs(fm) < 1e-10) return mid;

                // If f(mid) has the sign of f(a), the sign change lies in [mid, b], so a moves up;
                // otherwise b moves down.
                if (Math.Sign(fm) == Math.Sign(fa))
                {
                    a = mid;
                    fa = fm;
                }
                else
                {
                    b = mid;
                    fb = fm;
                }
            }

            // After all iterations the midpoint is returned even if |f| never fell below 1e-10.
            return (a + b) / 2.0;
        }

        private static double TryExtractReal(Entity solution)
        {
            // Returns NaN whenever no real value can be obtained, and AddRootIfReal then drops the
            // root.
            if (solution == null) return double.NaN;
            try
            {
                dynamic evaluated = solution.EvalNumerical();
                try
                {
                    if (Math.Abs((double)evaluated.Imaginary) > 1e-9)
                        return double.NaN;
                    return (double)evaluated.Real;
                }
                catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                {
                    // A result without Real and Imaginary members is cast to double directly; if
                    // that cast fails, the catch below takes over.
                    return (double)evaluated;
                }
            }
            catch
            {
                try
                {
                    // As a last resort, the text form is parsed with invariant culture, so a
                    // solution printed as "2.5" still becomes 2.5.
                    string s = solution.ToString();
                    if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double val))
                        return val;
                }
                catch { }
                return double.NaN;
            }
        }

        private static void AddRootIfReal(Entity entity, List<double> result)
        {
            if (entity == null) return;
            double val = TryExtractReal(entity);
            // Infinite values are dropped as well as NaN, so only finite real roots reach the
            // list.
            if (double.IsNaN(val) || double.IsInfinity(val)) return;

            foreach (double existing in result)
            {
                // A root within 1e-9 of one already listed is skipped, so a root reported twice by
                // the solver is kept once.
                if (Math.Abs(existing - val) < 1e-9) return;
            }
            result.Add(val);
        }

        // ================================================================
        //  Лист как рекорд: каждое выражение понятно из предыдущих
        // ================================================================

        /// <summary>
        /// Обрабатывает строки по порядку: каждая строка либо присваивает значение переменной
        /// ("доход = 100 * 8"), либо вычисляет выражение ("410"), либо проверяет уравнение ("410 = 410").
        /// Уравнение с одной неизвестной решается относительно неё, если остальное уже известно:
        /// "x + 5 = 10" → x = 5. Строки с несколькими неизвестными помечаются как ошибка.
        /// </summary>
        public static List<LineSolveResult> SolveLines(List<string> lines, Dictionary<string, double>? initialContext = null)
        {
            var outcomes = new List<LineSolveResult>();
            // The caller's dictionary is copied and never changed. Each line sees only values from
            // the initial context and from lines before it.
            var context = initialContext != null ? new Dictionary<string, double>(initialContext) : new Dictionary<string, double>();

            for (int i = 0; i < lines.Count; i++)
            {
                // Null lines count as empty. Blank lines produce no result, so outcomes can be
                // shorter than lines; LineIndex still points to the original position.
                string trimmed = (lines[i] ?? "").Trim();
                if (string.IsNullOrWhiteSpace(trimmed)) continue;

                var result = new LineSolveResult { LineIndex = i, Expression = trimmed };
                // Commas are not replaced here; Evaluate, CheckEquation and SolveEquation each
                // replace them, and that keeps the string length, so eqIndex stays valid.
                int eqIndex = FindSingleEquals(trimmed);

                // Only one lone '=' that is not at the start makes an assignment or equation. A
                // line with none, or with two or more, is evaluated as a whole in the else branch.
                if (eqIndex > 0)
                {
                    string left = trimmed.Substring(0, eqIndex).Trim();
                    string right = trimmed.Substring(eqIndex + 1).Trim();

                    bool leftIsIdent = IsSimpleIdentifier(left);
                    bool rightIsIdent = IsSimpleIdentifier(right);
                    bool leftIsQ = left == "?";
                    bool rightIsQ = right == "?";

                    // база = ?  (или ? = база): обратное присваивание — формула не добавляет новых
                    // неизвестных, просто узнаём значение переменной из уже вычисленных.
                    if (leftIsQ && rightIsIdent)
                    {
                        // This is a read-only lookup: "? = доход" prints the stored value and
                        // changes nothing.
                        if (context.TryGetValue(right, out double known))
                        {
                            result.Outcome = $"{right} = {known.ToString("G10", CultureInfo.InvariantCulture)}";
                        }
                        else
                        {
                            result.IsError = true;
                            result.Outcome = $"{right} ещё не определена";
                        }
                    }
                    else if (rightIsQ && leftIsIdent)
                    {
                        if (context.TryGetValue(left, out double known))
                        {
                            result.Outcome = $"{left} = {known.ToString("G10", CultureInfo.InvariantCulture)}";
                        }
                        else
                        {
                            result.IsError = true;
                            result.Outcome = $"{left} ещё не определена";
                        }
                    }
                    // база = выражение: базовое присваивание
                    else if (leftIsIdent)
                    {
                        // This branch also handles two names, as in "a = b", where a takes b's
                        // value. A name can be reassigned: after "a = 1", the line "a = a + 1"
                        // stores 2.
                        var value = Evaluate(right, context);
                        if (value != null)
                        {
                            context[left] = value.Value;
                            result.Outcome = $"{left} = {value.Value.ToString("G10", CultureInfo.InvariantCulture)}";
                        }
                        else
                        {
                            // On failure, the names missing from the context are listed; if none
                            // are missing (a syntax error, say), a generic message is shown.
                            var unknowns = FindUnknownVars(right, context);
                            result.IsError = true;
                            result.Outcome = unknowns.Count > 0
                                ? $"неизвестны: {string.Join(", ", unknowns)}"
                                : "не удалось вычислить";
                        }
                    }
                    // выражение = база: присваивание в обратную сторону
                    else if (rightIsIdent)
                    {
                        // "2*3 = b" stores 6 in b, the mirror of the branch above.
                        var value = Evaluate(left, context);
                        if (value != null)
                        {
                            context[right] = value.Value;
                            result.Outcome = $"{right} = {value.Value.ToString("G10", CultureInfo.InvariantCulture)}";
                        }
                        else
                        {
                            var unknowns = FindUnknownVars(left, context);
                            result.IsError = true;
                            result.Outcome = unknowns.Count > 0
                                ? $"неизвестны: {string.Join(", ", unknowns)}"
                                : "не удалось вычислить левую часть";
                        }
                    }
                    // выражение = выражение: проверка либо решение уравнения относительно неизвестной
                    else
                    {
                        // Both sides are scanned together; the joining space keeps the last name
                        // on the left and the first on the right from merging into one token.
                        var unknowns = FindUnknownVars(left + " " + right, context);
                        // With no unknowns the line is a check: "410 = 410" gives "✓ верно (410 =
                        // 410)", and a mismatch is marked as an error.
                        if (unknowns.Count == 0)
                        {
                            try
                            {
                                // CheckEquation splits the full line again; its exceptions, such
                                // as a side that cannot be computed, become error text.
                                var (leftValue, rightValue, isEqual) = CheckEquation(trimmed, context);
                                result.Outcome = isEqual
                                    ? $"✓ верно ({leftValue.ToString("G10", CultureInfo.InvariantCulture)} = {rightValue.ToString("G10", CultureInfo.InvariantCulture)})"
                                    : $"✗ неверно ({leftValue.ToString("G10", CultureInfo.InvariantCulture)} ≠ {rightValue.ToString("G10", CultureInfo.InvariantCulture)})";
                                result.IsError = !isEqual;
                            }
                            catch (Exception ex)
                            {
                                result.IsError = true;
                                result.Outcome = $"ошибка: {ex.Message}";
                            }
                        }
                        else if (unknowns.Count == 1)
                        {
                            // Если остальное известно — решаем относительно неизвестной (x + 5 = 10 → x = 5).
                            // SolveEquation возвращает все корни; первый записывается в контекст, остальные перечисляются.
                            string unknown = unknowns[0];
                            try
                            {
                                // For example, "2*x + 1 = 7" has the single unknown x;
                                // SolveEquation returns [3], and x = 3 is stored for later lines.
                                var roots = SolveEquation(trimmed, unknown, context);
                                if (roots.Count == 0)
                                {
                                    result.IsError = true;
                                    result.Outcome = $"решений относительно {unknown} не найдено";
                                }
                                else if (roots.Count == 1)
                                {
                                    context[unknown] = roots[0];
                                    result.Outcome = $"{unknown} = {roots[0].ToString("G10", CultureInfo.InvariantCulture)}";
                                }
                                else
                                {
                                    // With several roots, such as -2 and 2 for "x*x = 4", the
                                    // ascending sort puts -2 first, so -2 is stored and the rest
                                    // are listed.
                                    context[unknown] = roots[0];
                                    string all = string.Join(", ", roots.Select(v => v.ToString("G10", CultureInfo.InvariantCulture)));
                                    result.Outcome = $"{unknown} = {roots[0].ToString("G10", CultureInfo.InvariantCulture)}  (все корни: {all})";
                                }
                            }
                            catch (Exception ex)
                            {
                                result.IsError = true;
                                result.Outcome = $"не удалось решить относительно {unknown}: {ex.Message}";
                            }
                        }
                        else
                        {
                            // Two or more unknowns are not solved; the line is an error, and none
                            // of those names gets a value.
                            result.IsError = true;
                            result.Outcome = $"неизвестны: {string.Join(", ", unknowns)} (системы уравнений не поддерживаются)";
                        }
                    }
                }
                else
                {
                    // Выражение без присваивания — просто вычисляем.
                    var value = Evaluate(trimmed, context);
                    if (value != null)
                    {
                        // G10 with invariant culture prints up to 10 significant digits with '.'
                        // as the separator.
                        result.Outcome = $"= {value.Value.ToString("G10", CultureInfo.InvariantCulture)}";
                    }
                    else
                    {
                        var unknowns = FindUnknownVars(trimmed, context);
                        result.IsError = true;
                        result.Outcome = unknowns.Count > 0
                            ? $"неизвестны: {string.Join(", ", unknowns)}"
                            : "не удалось вычислить";
                    }
                }

                // Error lines are still reported, and processing goes on. A name a failed line
                // should have set stays undefined, so later lines that use it list it as unknown.
                outcomes.Add(result);
            }

            return outcomes;
        }

        public static List<string> CollectFreeVariables(List<string> lines)
        {
            // defined holds names that get a value from some line; undefinedButUsed holds names
            // that appear in expression = expression lines; usedAnywhere holds every name read.
            // Line order plays no part here, unlike in SolveLines.
            var defined = new HashSet<string>(StringComparer.Ordinal);
            var undefinedButUsed = new HashSet<string>(StringComparer.Ordinal);
            var usedAnywhere = new HashSet<string>(StringComparer.Ordinal);
            var reserved = ReservedNames();

            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // The raw line is used: no trimming and no comma replacement.
                int eqIndex = FindSingleEquals(line);

                if (eqIndex > 0)
                {
                    string left = line.Substring(0, eqIndex).Trim();
                    string right = line.Substring(eqIndex + 1).Trim();

                    bool leftIsIdent = IsSimpleIdentifier(left);
                    bool rightIsIdent = IsSimpleIdentifier(right);

                    // Both "? = name" forms count the name as defined, whether or not any line
                    // sets it.
                    if (left == "?" && rightIsIdent)
                        defined.Add(right);
                    else if (right == "?" && leftIsIdent)
                        defined.Add(left);
                    else if (leftIsIdent && !rightIsIdent)
                    {
                        defined.Add(left);
                        ScanNames(right, reserved, usedAnywhere);
                    }
                    else if (!leftIsIdent && rightIsIdent)
                    {
                        defined.Add(right);
                        ScanNames(left, reserved, usedAnywhere);
                    }
                    else if (leftIsIdent && rightIsIdent)
                    {
                        // Two names, as in "a = b", count the same way as in SolveLines: a is
                        // defined and b is read.
                        defined.Add(left);
                        ScanNames(right, reserved, usedAnywhere);
                    }
                    else
                    {
                        // Names in an equation line go into both sets, so the ExceptWith below
                        // removes them from the result even when no line assigns them.
                        ScanNames(left, reserved, undefinedButUsed);
                        ScanNames(right, reserved, undefinedButUsed);
                        ScanNames(left, reserved, usedAnywhere);
                        ScanNames(right, reserved, usedAnywhere);
                    }
                }
                else
                {
                    ScanNames(line, reserved, usedAnywhere);
                }
            }

            // Result = used − defined − equation names, sorted. For "доход = ставка * часы" and
            // "часы = 8", used is {ставка, часы} and defined is {доход, часы}, so the result is
            // ["ставка"].
            usedAnywhere.ExceptWith(defined);
            usedAnywhere.ExceptWith(undefinedButUsed);
            return usedAnywhere.OrderBy(v => v).ToList();
        }

        private static void ScanNames(string text, HashSet<string> reserved, HashSet<string> target)
        {
            // Every identifier-shaped token is added unless it is a reserved name; the same
            // pattern as IsSimpleIdentifier is used, but without anchors.
            foreach (Match m in Regex.Matches(text, @"[A-Za-zА-Яа-яЁё_][A-Za-zА-Яа-яЁё0-9_]*"))
            {
                if (!reserved.Contains(m.Value))
                    target.Add(m.Value);
            }
        }

        public static List<string> FindUnknownVars(string expr, Dictionary<string, double>? context)
        {
            var reserved = ReservedNames();
            var result = new List<string>();
            // Keeps first-seen order without duplicates and skips reserved names and names already
            // in the context. For "a*b + a" with b known, the result is ["a"].
            foreach (Match m in Regex.Matches(expr, @"[A-Za-zА-Яа-яЁё_][A-Za-zА-Яа-яЁё0-9_]*"))
            {
                string name = m.Value;
                if (reserved.Contains(name)) continue;
                if (context != null && context.ContainsKey(name)) continue;
                if (!result.Contains(name)) result.Add(name);
            }
            return result;
        }

        public static bool IsSimpleIdentifier(string? s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            // The whole string must be one token: "x1" matches, while "1x", "x y" and "?" do not.
            return Regex.IsMatch(s, @"^[A-Za-zА-Яа-яЁё_][A-Za-zА-Яа-яЁё0-9_]*$");
        }

        private static HashSet<string> ReservedNames()
        {
            // The comparer ignores case, so "SIN" or "Pi" are reserved too; a variable named e or
            // E is never reported as unknown or free. A new set is built on each call.
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "sin", "cos", "tan", "cot", "sec", "csc",
                "arcsin", "arccos", "arctan",
                "sqrt", "log", "ln", "abs", "exp",
                "pi", "e"
            };
        }

        /// <summary>
        /// Формула считается незаполненной, если содержит '?' и не имеет вида "база = ?" / "? = база".
        /// </summary>
        public static bool IsUnfilledFormula(string line)
        {
            // Blank lines are never unfilled.
            if (string.IsNullOrWhiteSpace(line)) return false;
            int eqIndex = FindSingleEquals(line);
            if (eqIndex > 0)
            {
                string left = line.Substring(0, eqIndex).Trim();
                string right = line.Substring(eqIndex + 1).Trim();
                // "доход = ?" and "? = доход" are lookups, not unfilled formulas, so they return
                // false.
                if (left == "?" && IsSimpleIdentifier(right)) return false;
                if (right == "?" && IsSimpleIdentifier(left)) return false;
            }
            // Any other '?' marks the line unfilled, for example "x + ? = 10", or a line with no
            // '=' or with several.
            return line.Contains("?");
        }
    }
}
