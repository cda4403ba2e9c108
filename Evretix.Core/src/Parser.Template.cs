/*
 * Entry points that parse either one expression or a template of literal text with {expression}
 * holes, joined in order by string concatenation. The template loop hands a single lexer back and
 * forth between Fragment and a nested Parser.
 */
using System.IO;
namespace Evretix.Core
{
    public partial class Parser
    {
        public static IExpression Parse(string source)
        {
            return new Parser(new StringReader(source)).Parse();
        }

        public static IExpression ParseTemplate(string source)
        {
            var lexer = new Lexer(new StringReader(source));

            IExpression expression = null;

            void next(IExpression e)
            {
                // Pieces are folded from the left, so "a{x}b" becomes Concat(Concat("a", x), "b").
                expression = expression is null ? e : new BinaryExpression(lexer.At, expression, e, (x, y) => string.Format("{0}{1}", x, y));
            }

            do
            {
                lexer.Fragment();

                var f = lexer.Value;

                if (f.Length > 0)
                {
                    next(new LiteralExpression(f));
                }

                if (lexer.Token != Token.LeftBrace)
                {
                    break;
                }

                // The nested Parser stops at the first token it cannot use. A '}' there continues
                // the loop just after it, and any other token ends the template.
                next(new Parser(lexer).Parse());
            }
            while (lexer.Token == Token.RightBrace);

            return expression ?? new LiteralExpression(string.Empty);
        }
    }
}
