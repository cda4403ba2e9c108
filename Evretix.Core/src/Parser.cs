/*
 * Recursive-descent parser that builds an IExpression tree from lexer tokens, with one method per
 * precedence level, from lowest to highest: conditional, relational and equality, additive,
 * multiplicative, exponent, unary, then postfix calls and member access on a target. Each level
 * has an overload that takes an operand already parsed, so ParseTarget can resume after consuming
 * a parenthesised identifier while it decides between a lambda and a grouped expression. Names are
 * resolved during parsing: a lambda pushes a Scope of its parameters, and each identifier becomes
 * either a scope slot or a module lookup. Operators are compiled into delegates that dispatch on
 * the boxed type of the left operand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
namespace Evretix.Core
{
    public partial class Parser
    {
        /// <summary>
        /// Holds one lambda's parameters, each name mapped to its index, linked to the scope of the
        /// enclosing lambda.
        /// </summary>
        private class Scope
        {
            public Scope Outer;
            public IReadOnlyDictionary<string, int> Locals;
        }

        private readonly Lexer lexer;
        /// <summary>
        /// Innermost scope while a lambda body is being parsed; null at top level.
        /// </summary>
        private Scope scope = null;
        private IExpression ParseTarget()
        {
            // Walks from the innermost scope outward while counting depth. In "(a) -> (b) -> a",
            // the inner a is found one scope out at index 0, giving ScopeGetExpression(at, 1, 0).
            // A name found in no scope becomes a module lookup, and an inner parameter hides an
            // outer one with the same name.
            IExpression get(int at, string name)
            {
                var n = 0;

                for (var s = scope; s != null; s = s.Outer)
                {
                    if (s.Locals.TryGetValue(name, out var i))
                    {
                        return new ScopeGetExpression(at, n, i);
                    }

                    n += 1;
                }

                return new ModuleGetExpression(at, name);
            }

            switch (lexer.Token)
            {
                // A parenthesis may open a lambda parameter list or a grouped expression; the
                // tokens that follow decide which, without backtracking.
                case Token.LeftParen:
                    {
                        var at = lexer.At;

                        lexer.Next();

                        // Called with the current token on "->": skips it, parses the body with
                        // the parameters as the innermost scope, then restores the outer scope.
                        // The body extends as far as ParseExpression reaches, so "(x) -> x + 1"
                        // takes the whole sum. The lambda's offset is that of its opening
                        // parenthesis.
                        LambdaExpression lambda(IReadOnlyDictionary<string, int> arguments)
                        {
                            lexer.Next();

                            var outer = scope;

                            scope = new Scope
                            {
                                Outer = outer,
                                Locals = arguments,
                            };

                            var expression = ParseExpression();

                            scope = outer;

                            return new LambdaExpression(at, arguments.Count, expression);
                        }

                        switch (lexer.Token)
                        {
                            // "()" must begin a parameterless lambda; an empty group is an error.
                            case Token.RightParen:
                                lexer.Next();

                                if (lexer.Token != Token.Arrow)
                                {
                                    throw new Error("expected '->'", lexer.At);
                                }

                                return lambda(new Dictionary<string, int>());

                            case Token.Identifier:
                                {
                                    var nameAt = lexer.At;
                                    var name = lexer.Value;

                                    lexer.Next();

                                    switch (lexer.Token)
                                    {
                                        // "(x)" is a one-parameter lambda only when "->" follows.
                                        // Otherwise it is just x, and the token after ')' stays
                                        // current for the caller.
                                        case Token.RightParen:
                                            lexer.Next();

                                            if (lexer.Token != Token.Arrow)
                                            {
                                                return get(nameAt, name);
                                            }

                                            return lambda(new Dictionary<string, int>
                                            {
                                                { name, 0 }
                                            });

                                        case Token.Comma:
                                            // Parameters are numbered 0, 1, 2 in the order
                                            // written, so "(a, b, c)" maps c to 2. A repeated name
                                            // is a parser Error at that name.
                                            var arguments = new Dictionary<string, int> { { name, 0 } };

                                            do
                                            {
                                                lexer.Next();

                                                if (lexer.Token != Token.Identifier)
                                                {
                                                    throw new Error("expected identifier", lexer.At);
                                                }

                                                if (!arguments.TryAdd(lexer.Value, arguments.Count))
                                                {
                                                    throw new Error("duplicate parameter", lexer.At);
                                                }

                                                lexer.Next();
                                            }
                                            while (lexer.Token == Token.Comma);

                                            if (lexer.Token != Token.RightParen)
                                            {
                                                throw new Error("expected ')'", lexer.At);
                                            }

                                            lexer.Next();

                                            if (lexer.Token != Token.Arrow)
                                            {
                                                throw new Error("expected '->'", lexer.At);
                                            }

                                            return lambda(arguments);

                                        // The identifier has already been consumed, so it is
                                        // passed in as the first operand and the grouped
                                        // expression is finished from there, as in "(x + 1)" or
                                        // "(x.y ? a : b)".
                                        default:
                                            {
                                                var target = ParseExpression(ParsePrimary(get(nameAt, name)));

                                                if (lexer.Token != Token.RightParen)
                                                {
                                                    throw new Error("expected ')'", lexer.At);
                                                }

                                                lexer.Next();

                                                return target;
                                            }
                                    }
                                }

                            default:
                                {
                                    var target = ParseExpression();

                                    if (lexer.Token != Token.RightParen)
                                    {
                                        throw new Error("expected ')'", lexer.At);
                                    }

                                    lexer.Next();

                                    return target;
                                }
                        }
                    }

                case Token.Double:
                    {
                        // The lexer writes '.' as the decimal separator in every culture.
                        var d = double.Parse(lexer.Value, CultureInfo.InvariantCulture);

                        lexer.Next();

                        return new LiteralExpression(d);
                    }

                case Token.Decimal:
                    {
                        // Number text without an f suffix becomes decimal, so "0.1" is exact while
                        // "0.1f" is a double. A literal beyond decimal's range makes decimal.Parse
                        // throw OverflowException.
                        var d = decimal.Parse(lexer.Value, CultureInfo.InvariantCulture);

                        lexer.Next();

                        return new LiteralExpression(d);
                    }

                case Token.Identifier:
                    {
                        var at = lexer.At;
                        var name = lexer.Value;

                        lexer.Next();

                        // The name is resolved against the lambda scopes open at this point.
                        return get(at, name);
                    }

                case Token.String:
                    {
                        var value = lexer.Value;

                        lexer.Next();

                        return new LiteralExpression(value);
                    }

                default:
                    throw new Error("unexpected token", lexer.At);
            }
        }

        /// <summary>
        /// Applies postfix calls and member access from left to right until some other token
        /// appears, so "a.b(1).c" becomes Member(Call(Member(a, b), [1]), c).
        /// </summary>
        private IExpression ParsePrimary(IExpression target)
        {
            while (true)
            {
                switch (lexer.Token)
                {
                    case Token.LeftParen:
                        {
                            var at = lexer.At;

                            lexer.Next();

                            var arguments = new List<IExpression>();

                            if (lexer.Token != Token.RightParen)
                            {
                                while (true)
                                {
                                    // Each argument is a full expression parsed by Parse, so
                                    // arguments may contain conditionals and lambdas.
                                    arguments.Add(Parse());

                                    if (lexer.Token != Token.Comma)
                                    {
                                        break;
                                    }

                                    lexer.Next();
                                }

                                if (lexer.Token != Token.RightParen)
                                {
                                    throw new Error("expected ')'", lexer.At);
                                }
                            }

                            // Consumes the ')' for both empty and non-empty argument lists.
                            lexer.Next();

                            target = new CallExpression(at, target, arguments);

                            continue;
                        }

                    case Token.Dot:
                        {
                            var at = lexer.At;

                            lexer.Next();

                            if (lexer.Token != Token.Identifier)
                            {
                                throw new Error("expected identifier", lexer.At);
                            }

                            var member = lexer.Value;

                            lexer.Next();

                            target = new MemberExpression(at, target, member);

                            continue;
                        }

                    default:
                        return target;
                }
            }
        }

        /// <summary>
        /// Prefix signs nest through recursion, so "--x" applies minus twice. A sign binds tighter
        /// than '^', so "-2^2" is (-2)^2: the decimal -2 goes through Math.Pow and the result is 4.
        /// </summary>
        private IExpression ParseUnary()
        {
            switch (lexer.Token)
            {
                case Token.Plus:
                    {
                        var at = lexer.At;

                        lexer.Next();

                        // Unary plus returns doubles and decimals unchanged and converts any other
                        // value with Convert.ToDecimal, so "+true" yields 1.
                        return new UnaryExpression(at, ParseUnary(), x => x switch
                        {
                            double y => y,
                            decimal y => y,
                            var y => Convert.ToDecimal(y),
                        });
                    }

                case Token.Hyphen:
                    {
                        var at = lexer.At;

                        lexer.Next();

                        return new UnaryExpression(at, ParseUnary(), x => x switch
                        {
                            double y => -y,
                            decimal y => -y,
                            var y => -Convert.ToDecimal(y),
                        });
                    }

                default:
                    return ParsePrimary(ParseTarget());
            }
        }

        /// <summary>
        /// Right-associative because the right side recurses, so "2^3^2" is 2^(3^2) = 512. The left
        /// operand's type picks the branch, and the right operand is unboxed by a cast that needs
        /// the same runtime type: a decimal exponent on a double base throws InvalidCastException.
        /// The decimal branch computes in double and converts the result back to decimal.
        /// </summary>
        private IExpression ParseExponential(IExpression unary)
        {
            if (lexer.Token != Token.Hat)
            {
                return unary;
            }

            var at = lexer.At;

            lexer.Next();

            return new BinaryExpression(at, unary, ParseExponential(ParseUnary()), (x, y) => x switch
            {
                double a => Math.Pow(a, (double)y),
                decimal a => (decimal)Math.Pow((double)a, (double)(decimal)y),
                _ => throw new InvalidOperationException(),
            });
        }

        private IExpression ParseExponential()
        {
            return ParseExponential(ParseUnary());
        }

        /// <summary>
        /// Left-associative, so "8 / 4 / 2" is (8 / 4) / 2 = 1, and "2 * 3 ^ 2" is 18 because '^'
        /// is parsed first. Decimal division by zero throws DivideByZeroException, while double
        /// division gives infinity.
        /// </summary>
        private IExpression ParseMultiplicative(IExpression unary)
        {
            var target = ParseExponential(unary);

            while (true)
            {
                switch (lexer.Token)
                {
                    case Token.Asterisk:
                        {
                            var at = lexer.At;

                            lexer.Next();

                            target = new BinaryExpression(at, target, ParseExponential(), (x, y) => x switch
                            {
                                double a => a * (double)y,
                                decimal a => a * (decimal)y,
                                _ => throw new InvalidOperationException(),
                            });

                            continue;
                        }

                    case Token.Slash:
                        {
                            var at = lexer.At;

                            lexer.Next();

                            target = new BinaryExpression(at, target, ParseExponential(), (x, y) => x switch
                            {
                                double a => a / (double)y,
                                decimal a => a / (decimal)y,
                                _ => throw new InvalidOperationException(),
                            });

                            continue;
                        }

                    default:
                        return target;
                }
            }
        }

        private IExpression ParseMultiplicative()
        {
            return ParseMultiplicative(ParseUnary());
        }

        /// <summary>
        /// '+' also joins two strings, but the right operand must also be a string, so "a" + 1
        /// fails its cast. '-' does not accept strings.
        /// </summary>
        private IExpression ParseAdditive(IExpression unary)
        {
            var target = ParseMultiplicative(unary);

            while (true)
            {
                switch (lexer.Token)
                {
                    case Token.Plus:
                        {
                            var at = lexer.At;

                            lexer.Next();

                            target = new BinaryExpression(at, target, ParseMultiplicative(), (x, y) => x switch
                            {
                                double a => a + (double)y,
                                decimal a => a + (decimal)y,
                                string a => a + (string)y,
                                _ => throw new InvalidOperationException(),
                            });

                            continue;
                        }

                    case Token.Hyphen:
                        {
                            var at = lexer.At;

                            lexer.Next();

                            target = new BinaryExpression(at, target, ParseMultiplicative(), (x, y) => x switch
                            {
                                double a => a - (double)y,
                                decimal a => a - (decimal)y,
                                _ => throw new InvalidOperationException(),
                            });

                            continue;
                        }

                    default:
                        return target;
                }
            }
        }

        private IExpression ParseAdditive()
        {
            return ParseAdditive(ParseUnary());
        }

        /// <summary>
        /// Ordering and equality share this one level and associate to the left, so "1 &lt; 2 == 3"
        /// compares the bool true with 3 and gives false. Ordering needs numbers; a bool or string
        /// on the left throws InvalidOperationException.
        /// </summary>
        private IExpression ParseRelational(IExpression unary)
        {
            var target = ParseAdditive(unary);

            while (true)
            {
                switch (lexer.Token)
                {
                    case Token.LessThan:
                        {
                            var at = lexer.At;

                            lexer.Next();

                            target = new BinaryExpression(at, target, ParseAdditive(), (x, y) => x switch
                            {
                                double a => a < (double)y,
                                decimal a => a < (decimal)y,
                                _ => throw new InvalidOperationException(),
                            });

                            continue;
                        }

                    case Token.LessEqual:
                        {
                            var at = lexer.At;

                            lexer.Next();

                            target = new BinaryExpression(at, target, ParseAdditive(), (x, y) => x switch
                            {
                                double a => a <= (double)y,
                                decimal a => a <= (decimal)y,
                                _ => throw new InvalidOperationException(),
                            });

                            continue;
                        }

                    case Token.GreaterThan:
                        {
                            var at = lexer.At;

                            lexer.Next();

                            target = new BinaryExpression(at, target, ParseAdditive(), (x, y) => x switch
                            {
                                double a => a > (double)y,
                                decimal a => a > (decimal)y,
                                _ => throw new InvalidOperationException(),
                            });

                            continue;
                        }

                    case Token.GreaterEqual:
                        {
                            var at = lexer.At;

                            lexer.Next();

                            target = new BinaryExpression(at, target, ParseAdditive(), (x, y) => x switch
                            {
                                double a => a >= (double)y,
                                decimal a => a >= (decimal)y,
                                _ => throw new InvalidOperationException(),
                            });

                            continue;
                        }

                    case Token.Equals:
                        {
                            var at = lexer.At;

                            lexer.Next();

                            // Uses the left value's Equals, and null equals only null. Boxed
                            // values of different types are unequal, so "1 == 1f" compares decimal
                            // 1 with double 1 and gives false.
                            target = new BinaryExpression(at, target, ParseAdditive(), (x, y) => x?.Equals(y) ?? y is null);

                            continue;
                        }

                    case Token.NotEquals:
                        {
                            var at = lexer.At;

                            lexer.Next();

                            target = new BinaryExpression(at, target, ParseAdditive(), (x, y) => !(x?.Equals(y) ?? y is null));

                            continue;
                        }

                    default:
                        return target;
                }
            }
        }

        /// <summary>
        /// The condition is parsed at relational level and both branches are full expressions, so
        /// "a ? b : c ? d : e" nests to the right as a ? b : (c ? d : e).
        /// </summary>
        private IExpression ParseExpression(IExpression unary)
        {
            var target = ParseRelational(unary);

            while (lexer.Token == Token.Question)
            {
                var at = lexer.At;

                lexer.Next();

                var x = ParseExpression();

                if (lexer.Token != Token.Colon)
                {
                    throw new Error("expected ':'", lexer.At);
                }

                lexer.Next();

                target = new ConditionalExpression(at, target, x, ParseExpression());
            }

            return target;
        }

        private IExpression ParseExpression()
        {
            return ParseExpression(ParseUnary());
        }

        /// <summary>
        /// Advances the lexer so Token holds the first token; ParseTemplate builds a parser on a
        /// lexer already past '{'.
        /// </summary>
        private Parser(Lexer lexer)
        {
            this.lexer = lexer;

            lexer.Next();
        }

        public Parser(TextReader reader) : this(new Lexer(reader)) { }

        /// <summary>
        /// Returns null when the input has no tokens, such as only whitespace or comments. Parsing
        /// stops at the first token that cannot extend the expression and leaves that token
        /// current; nothing checks that the input ends there.
        /// </summary>
        public IExpression Parse()
        {
            if (lexer.Token == Token.EOF)
            {
                return null;
            }

            return ParseExpression();
        }
    }
}
