/*
 * Splits a query text into tokens: identifiers, reserved words (any case; Project only after
 * From, elsewhere it names the type), integer and float numbers, 'single' or "double" quoted
 * strings, #colours, @references, operators and brackets; ".*" is the Star of 'Feature.*'.
 * The list always ends with an end-of-stream token. An unknown character or an unclosed string
 * throws a ParseException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Elravo.Api.Parsing.Tokens
{
	public static class Tokenizer
	{
		/// <summary>
		/// Longer operators come before their prefixes ("==" before "=", "&lt;=" before "&lt;",
		/// ".*" before "." and "*") because the loop in ReadToken takes the first match; with
		/// "&lt;" first, "&lt;=" would become Less followed by Equality.
		/// </summary>
		private static readonly string[] sOperators = { "->", "==", "!=", "<>", "<=", ">=", "=", "<", ">", ".*", "*", ".", "," };

		/// <summary>
		/// Parallel to sOperators: entry i is the kind of sOperators[i], so both arrays must keep
		/// the same length and order. Several spellings share a kind: "!=" and "&lt;&gt;" are both
		/// Inequality, "=" and "==" Equality, ".*" and "*" Star.
		/// </summary>
		private static readonly OperatorToken.OperatorKind[] sOperatorKinds =
		{
			OperatorToken.OperatorKind.Dereference, OperatorToken.OperatorKind.Equality, OperatorToken.OperatorKind.Inequality,
			OperatorToken.OperatorKind.Inequality, OperatorToken.OperatorKind.LessOrEqual, OperatorToken.OperatorKind.GreaterOrEqual,
			OperatorToken.OperatorKind.Equality, OperatorToken.OperatorKind.Less, OperatorToken.OperatorKind.Greater,
			OperatorToken.OperatorKind.Star, OperatorToken.OperatorKind.Star, OperatorToken.OperatorKind.Dot, OperatorToken.OperatorKind.Comma
		};

		public static TokenList Tokenize(string aText)
		{
			var tokens = new List<Token>();
			// A null text is read as empty and yields a list holding only the end-of-stream token.
			string text = aText ?? string.Empty;
			int pos = 0;
			while (true)
			{
				while (pos < text.Length && char.IsWhiteSpace(text[pos]))
				{
					pos++;
				}
				if (pos >= text.Length)
				{
					break;
				}
				// The previous token is passed so that Project is a reserved word only straight
				// after From.
				Token token = ReadToken(text, pos, tokens.Count == 0 ? null : tokens[tokens.Count - 1]);
				// ReadToken leaves Position unset, and pos advances by the token's Value length,
				// so each token's Value must span exactly the characters it consumed.
				token.Position = pos;
				pos += token.Value.Length;
				tokens.Add(token);
			}
			// The end token's position is the text length, after any trailing whitespace.
			tokens.Add(new DelimiterToken { Kind = DelimiterToken.DelimiterKind.EndOfStream, Value = string.Empty, Position = pos });
			return new TokenList(tokens);
		}

		private static Token ReadToken(string aText, int aPos, Token aPrevious)
		{
			char c = aText[aPos];
			if (c == '(' || c == ')')
			{
				return new DelimiterToken { Kind = c == '(' ? DelimiterToken.DelimiterKind.OpenParenthesis : DelimiterToken.DelimiterKind.CloseParenthesis, Value = c.ToString() };
			}
			if (c == '"' || c == '\'')
			{
				// Strings have no escapes; a string runs to the next quote of the same kind, so
				// "it's" keeps its apostrophe as text.
				int end = aText.IndexOf(c, aPos + 1);
				if (end < 0)
				{
					throw new ParseException(new LiteralStringToken { Value = aText.Substring(aPos), Position = aPos }, "{{UnclosedString}}The string starting here is not closed.");
				}
				// Value keeps the quotes so its length matches the source; LiteralText drops them.
				return new LiteralStringToken { Value = aText.Substring(aPos, end - aPos + 1), LiteralText = aText.Substring(aPos + 1, end - aPos - 1) };
			}
			// A '-' starts a number only when a digit follows; "->" still reaches the operator
			// table.
			if (char.IsDigit(c) || (c == '-' && aPos + 1 < aText.Length && char.IsDigit(aText[aPos + 1])))
			{
				return ReadNumber(aText, aPos);
			}
			if (c == '#')
			{
				// All hex digits that follow are read, so "#1234567" (seven digits) fails the
				// length check rather than being cut short.
				string hex = ReadWhile(aText, aPos + 1, Uri.IsHexDigit);
				if (hex.Length != 6 && hex.Length != 8)
				{
					throw new ParseException(new ColorToken { Value = "#" + hex, Position = aPos }, "{{InvalidColor}}Expected a colour as #RRGGBB or #AARRGGBB, but found '#{0}'.", hex);
				}
				uint color = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
				// Six digits get an opaque alpha: #FF8000 becomes 0xFFFF8000, while eight digits
				// are taken as ARGB as written.
				return new ColorToken { Value = "#" + hex, Color = hex.Length == 6 ? 0xFF000000 | color : color };
			}
			if (c == '@')
			{
				return ReadReference(aText, aPos);
			}
			if (char.IsLetter(c) || c == '_')
			{
				string word = ReadWhile(aText, aPos, IsIdentifierChar);
				ReservedWordToken.ReservedWords reserved;
				// Enum.TryParse with ignoreCase makes "select", "Select" and "SELECT" the same
				// word.
				if (Enum.TryParse(word, true, out reserved) && !char.IsDigit(word[0])
					&& (reserved != ReservedWordToken.ReservedWords.Project || (aPrevious != null && aPrevious.IsReservedWord(ReservedWordToken.ReservedWords.From))))
				{
					return new ReservedWordToken { Value = word, Word = reserved };
				}
				return new IdentifierToken { Value = word, Identifier = word };
			}
			for (int i = 0; i < sOperators.Length; i++)
			{
				if (string.CompareOrdinal(aText, aPos, sOperators[i], 0, sOperators[i].Length) == 0)
				{
					return new OperatorToken { Value = sOperators[i], Kind = sOperatorKinds[i] };
				}
			}
			throw new ParseException(new IdentifierToken { Value = c.ToString(), Position = aPos }, "{{UnexpectedCharacter}}Unexpected character '{0}'.", c);
		}

		private static Token ReadNumber(string aText, int aPos)
		{
			// The leading '-' is kept in digits so that next points past the whole number.
			string digits = (aText[aPos] == '-' ? "-" : string.Empty) + ReadWhile(aText, aText[aPos] == '-' ? aPos + 1 : aPos, char.IsDigit);
			int next = aPos + digits.Length;
			// A float needs a digit after the dot: "3.5" is a float, but "3." followed by a
			// non-digit stays the integer 3 with a separate Dot.
			if (next + 1 < aText.Length && aText[next] == '.' && char.IsDigit(aText[next + 1]))
			{
				string number = digits + "." + ReadWhile(aText, next + 1, char.IsDigit);
				return new FloatNumberToken { Value = number, NumberValue = double.Parse(number, CultureInfo.InvariantCulture) };
			}
			// Hex applies only when the digits are exactly "0": "0x1F" gives 31, whereas "-0x1F"
			// does not take this branch.
			if (digits == "0" && next < aText.Length && (aText[next] == 'x' || aText[next] == 'X'))
			{
				string hex = ReadWhile(aText, next + 1, Uri.IsHexDigit);
				return new IntegerNumberToken { Value = "0x" + hex, NumberValue = (long)ulong.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture) };
			}
			return new IntegerNumberToken { Value = digits, NumberValue = long.Parse(digits, CultureInfo.InvariantCulture) };
		}

		private static Token ReadReference(string aText, int aPos)
		{
			if (aPos + 1 < aText.Length && aText[aPos + 1] == '{')
			{
				// The guid is the text between "@{" and the first '}', and Value runs through that
				// brace.
				int end = aText.IndexOf('}', aPos);
				Guid guid;
				if (end < 0 || !Guid.TryParse(aText.Substring(aPos + 2, end - aPos - 2), out guid))
				{
					throw new ParseException(new ReferenceToken { Value = "@", Position = aPos }, "{{InvalidReference}}Expected a user guid in '@{{...}}'.");
				}
				return new ReferenceToken { Value = aText.Substring(aPos, end - aPos + 1), Kind = ReferenceKind.User, Guid = guid };
			}
			// An id or technical name uses identifier characters, so "@0x1A" is Id 26 and "@123"
			// is the technical name "123".
			string name = ReadWhile(aText, aPos + 1, IsIdentifierChar);
			if (name.Length == 0)
			{
				throw new ParseException(new ReferenceToken { Value = "@", Position = aPos }, "{{InvalidReference}}Expected an id or a technical name after '@'.");
			}
			if (name.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
			{
				return new ReferenceToken { Value = "@" + name, Kind = ReferenceKind.Id, Id = ulong.Parse(name.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) };
			}
			return new ReferenceToken { Value = "@" + name, Kind = ReferenceKind.TechName, TechName = name };
		}

		private static bool IsIdentifierChar(char aChar)
		{
			return char.IsLetterOrDigit(aChar) || aChar == '_';
		}

		/// <summary>
		/// Returns an empty string when the first character fails the test or aPos is at the end.
		/// </summary>
		private static string ReadWhile(string aText, int aPos, Func<char, bool> aTest)
		{
			int end = aPos;
			while (end < aText.Length && aTest(aText[end]))
			{
				end++;
			}
			return aText.Substring(aPos, end - aPos);
		}
	}
}
