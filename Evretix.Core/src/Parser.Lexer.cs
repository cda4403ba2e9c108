/*
 * Turns characters from a TextReader into tokens one at a time: each Next call skips whitespace
 * and comments, stores the token's start offset in At, and leaves the token kind in Token and any
 * token text in Value. The reader always runs one character ahead, held in c, and every Read
 * advances at so that at stays the offset of c. Fragment is a second mode for templates that takes
 * raw text up to an opening brace, so a caller can switch between Fragment and Next on the same
 * lexer. Errors carry the offset where the unexpected character or end of input was met.
 */
using System;
using System.IO;
using System.Text;
namespace Evretix.Core
{
    public partial class Parser
    {
        /// <summary>
        /// Double and Decimal carry number text in Value, and Identifier and String carry their
        /// text; the other kinds carry no text.
        /// </summary>
        private enum Token
        {
            EOF, LeftParen, RightParen, Asterisk, Plus, Comma, Dot, Hyphen, Slash, Colon, Question, Hat, LeftBrace, RightBrace, LessThan, LessEqual, GreaterThan, GreaterEqual, Equals, NotEquals, Arrow, Double, Decimal, Identifier, String
        }

        private class Lexer
        {
            private readonly TextReader reader;
            /// <summary>
            /// Offset of the character held in c, counted from 0 for the first character the
            /// constructor reads.
            /// </summary>
            private int at;
            /// <summary>
            /// Offset where the current token began, copied from at after leading whitespace is
            /// skipped.
            /// </summary>
            internal int At;
            /// <summary>
            /// Current character as returned by TextReader.Read, or -1 at end of input.
            /// </summary>
            private int c;
            internal Token Token;
            /// <summary>
            /// Text of the last String, number or Identifier token, or of the last fragment. It is
            /// replaced rather than cleared, so after a punctuation token it still holds older
            /// text.
            /// </summary>
            private StringBuilder value;

            private void Read()
            {
                at += 1;
                c = reader.Read();
            }

            public Lexer(TextReader reader)
            {
                this.reader = reader;
                // Reads the first character without advancing at, so that character is at offset
                // 0.
                c = reader.Read();
            }

            public string Value => value.ToString();

            public void Next()
            {
                // The loop repeats only after a comment has been skipped; every other case returns
                // or throws.
                while (true)
                {
                    while (c != -1 && char.IsWhiteSpace((char)c))
                    {
                        Read();
                    }

                    At = at;

                    switch (c)
                    {
                        case -1:
                            Token = Token.EOF;
                            return;

                        // A backslash makes the next character literal, so \" and \\ put a quote
                        // or a backslash into Value. No other escape is translated: \n yields the
                        // letter n.
                        case '"':
                            {
                                Read();

                                value = new StringBuilder();

                                while (c != '"')
                                {
                                    if (c == '\\')
                                    {
                                        Read();
                                    }

                                    if (c == -1)
                                    {
                                        throw new Error("Unexpected EOF", at);
                                    }

                                    value.Append((char)c);

                                    Read();
                                }

                                // Skips the closing quote so the next token starts after it.
                                Read();

                                Token = Token.String;
                                return;
                            }

                        // A single quote starts a comment that runs to the end of the line.
                        case '\'':
                            do
                            {
                                Read();
                            }
                            while (c != -1 && c != '\n');

                            if (c == -1)
                            {
                                // Restarts the loop, which then reports EOF at the end offset.
                                continue;
                            }

                            // Consumes the newline; break leaves the switch and the outer loop
                            // lexes the next token.
                            Read();
                            break;

                        case '(':
                            Read();
                            Token = Token.LeftParen;
                            return;

                        case ')':
                            Read();
                            Token = Token.RightParen;
                            return;

                        case '*':
                            Read();
                            Token = Token.Asterisk;
                            return;

                        case '+':
                            Read();
                            Token = Token.Plus;
                            return;

                        case ',':
                            Read();
                            Token = Token.Comma;
                            return;

                        // A dot followed by a digit starts a number with no integer part, so ".5"
                        // gives Decimal and ".5f" gives Double, both with Value ".5". Any other
                        // dot is the member access token Dot.
                        case '.':
                            {
                                Read();

                                if (c == -1 || !char.IsDigit((char)c))
                                {
                                    Token = Token.Dot;
                                    return;
                                }

                                value = new StringBuilder(".");

                                do
                                {
                                    value.Append((char)c);

                                    Read();
                                }
                                while (c != -1 && char.IsDigit((char)c));

                                // The f suffix selects Double and is consumed without being
                                // appended, so Value holds only the number.
                                if (c == 'f')
                                {
                                    Read();

                                    Token = Token.Double;
                                    return;
                                }
                                else
                                {
                                    Token = Token.Decimal;
                                    return;
                                }
                            }

                        // "->" is the lambda arrow; a hyphen followed by anything else is a minus.
                        case '-':
                            {
                                Read();

                                if (c == '>')
                                {
                                    Read();

                                    Token = Token.Arrow;
                                    return;
                                }
                                else
                                {
                                    Token = Token.Hyphen;
                                    return;
                                }
                            }

                        // "//" starts a comment, handled the same way as the single quote; a lone
                        // slash is division.
                        case '/':
                            {
                                Read();

                                if (c != '/')
                                {
                                    Token = Token.Slash;
                                    return;
                                }

                                do
                                {
                                    Read();
                                }
                                while (c != -1 && c != '\n');

                                if (c == -1)
                                {
                                    continue;
                                }

                                Read();
                                break;
                            }

                        case ':':
                            Read();
                            Token = Token.Colon;
                            return;

                        // "<>" is not-equal. There is no "!=" token, because '!' is not a
                        // recognised character.
                        case '<':
                            {
                                Read();

                                switch (c)
                                {
                                    case '=':
                                        Read();

                                        Token = Token.LessEqual;
                                        return;

                                    case '>':
                                        Read();

                                        Token = Token.NotEquals;
                                        return;

                                    default:
                                        Token = Token.LessThan;
                                        return;
                                }
                            }

                        // Equality is written "=="; a lone '=' throws at the offset of the
                        // character after it.
                        case '=':
                            {
                                Read();

                                if (c != '=')
                                {
                                    throw new Error("Unexpected character", at);
                                }

                                Read();

                                Token = Token.Equals;
                                return;
                            }

                        case '>':
                            {
                                Read();

                                if (c == '=')
                                {
                                    Read();

                                    Token = Token.GreaterEqual;
                                    return;
                                }

                                Token = Token.GreaterThan;
                                return;
                            }

                        case '?':
                            Read();
                            Token = Token.Question;
                            return;

                        case '^':
                            Read();
                            Token = Token.Hat;
                            return;

                        case '{':
                            Read();
                            Token = Token.LeftBrace;
                            return;

                        case '}':
                            Read();
                            Token = Token.RightBrace;
                            return;

                        // A digit starts a number made of digits, an optional dot with more
                        // digits, and an optional f. For example, "12.5f" gives Double "12.5" and
                        // "3" gives Decimal "3".
                        default:
                            {
                                if (c != -1 && char.IsDigit((char)c) || c == '.')
                                {
                                    value = new StringBuilder();

                                    while (c != -1 && char.IsDigit((char)c))
                                    {
                                        value.Append((char)c);

                                        Read();
                                    }

                                    // A dot with no digits after it is kept, so "3." yields
                                    // Decimal "3.".
                                    if (c == '.')
                                    {
                                        value.Append((char)c);

                                        Read();

                                        while (c != -1 && char.IsDigit((char)c))
                                        {
                                            value.Append((char)c);

                                            Read();
                                        }
                                    }

                                    if (c == 'f')
                                    {
                                        Read();

                                        Token = Token.Double;
                                        return;
                                    }
                                    else
                                    {
                                        Token = Token.Decimal;
                                        return;
                                    }
                                }

                                // Identifiers start with a letter or '@' and continue with
                                // letters, digits or '@'. An underscore is not accepted and
                                // reaches the throw below.
                                if (char.IsLetter((char)c) || c == '@')
                                {
                                    value = new StringBuilder();

                                    do
                                    {
                                        value.Append((char)c);

                                        Read();
                                    }
                                    while (c != -1 && (char.IsLetterOrDigit((char)c) || c == '@'));

                                    Token = Token.Identifier;
                                    return;
                                }

                                throw new Error("Unexpected character", at);
                            }
                    }
                }
            }

            /// <summary>
            /// Collects raw template text from the current character up to the next '{', which is
            /// consumed and reported as LeftBrace, or up to end of input, reported as EOF.
            /// Whitespace, quotes and comment markers are kept verbatim, and '}' is plain text in
            /// this mode. Value is empty when '{' comes first.
            /// </summary>
            public void Fragment()
            {
                At = at;

                value = new StringBuilder();

                while (true)
                {
                    if (c == -1)
                    {
                        Token = Token.EOF;
                        return;
                    }

                    if (c == '{')
                    {
                        Read();

                        Token = Token.LeftBrace;
                        return;
                    }

                    value.Append((char)c);

                    Read();
                }
            }
        }
    }
}
