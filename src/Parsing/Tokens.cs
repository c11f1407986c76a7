/*
 * The tokens of a query text and the list that holds them. ParsingHelper and the query functions
 * walk a TokenList by index and test each token by its class and kind; every list ends with an
 * end-of-stream token, which GetToken also returns for any index past the end. The classes live
 * in Elravo.Api.Parsing, where ParsingHelper reads them without a using.
 */
using System;
using System.Collections.Generic;

namespace Elravo.Api.Parsing
{
	/// <summary>
	/// How a reference token or an ObjectReference names an object.
	/// </summary>
	public enum ReferenceKind
	{
		Undefined,
		Id,
		Guid,
		TechName,
		Int,
		User,
	}

	/// <summary>
	/// One token of a query: its text as written and its position in the query.
	/// </summary>
	public abstract class Token
	{
		public string Value { get; set; }
		public int Position { get; set; }

		public bool IsReservedWord(ReservedWordToken.ReservedWords aWord)
		{
			var word = this as ReservedWordToken;
			return word != null && word.Word == aWord;
		}

		public bool IsOperatorToken(OperatorToken.OperatorKind aKind)
		{
			var op = this as OperatorToken;
			return op != null && op.Kind == aKind;
		}

		public bool IsSeparator()
		{
			return IsOperatorToken(OperatorToken.OperatorKind.Comma);
		}

		public bool IsDereference()
		{
			return IsOperatorToken(OperatorToken.OperatorKind.Dereference);
		}

		public bool IsOpenParenthesis()
		{
			return IsDelimiter(DelimiterToken.DelimiterKind.OpenParenthesis);
		}

		public bool IsCloseParenthesis()
		{
			return IsDelimiter(DelimiterToken.DelimiterKind.CloseParenthesis);
		}

		public bool IsEndOfStream()
		{
			return IsDelimiter(DelimiterToken.DelimiterKind.EndOfStream);
		}

		private bool IsDelimiter(DelimiterToken.DelimiterKind aKind)
		{
			var delimiter = this as DelimiterToken;
			return delimiter != null && delimiter.Kind == aKind;
		}

		public override string ToString()
		{
			return Value;
		}
	}

	/// <summary>
	/// A bracket or the end of the token stream: each of them ends a parameter list.
	/// </summary>
	public class DelimiterToken : Token
	{
		public enum DelimiterKind
		{
			OpenParenthesis,
			CloseParenthesis,
			EndOfStream,
		}

		public DelimiterKind Kind { get; set; }
	}

	public class OperatorToken : Token
	{
		public enum OperatorKind
		{
			Equality,
			Inequality,
			Less,
			LessOrEqual,
			Greater,
			GreaterOrEqual,
			Star,
			Dot,
			Comma,
			Dereference,
		}

		public OperatorKind Kind { get; set; }
	}

	public class ReservedWordToken : Token
	{
		public enum ReservedWords
		{
			Not,
			Self,
			True,
			False,
			And,
			Or,
			Select,
			From,
			Project,
			Where,
			Group,
			Order,
			By,
			Asc,
			Desc,
			Limit,
		}

		public ReservedWords Word { get; set; }
	}

	public class IdentifierToken : Token
	{
		public string Identifier { get; set; }
	}

	public class IntegerNumberToken : Token
	{
		public long NumberValue { get; set; }
	}

	public class FloatNumberToken : Token
	{
		public double NumberValue { get; set; }
	}

	public class LiteralStringToken : Token
	{
		public string LiteralText { get; set; }
	}

	/// <summary>
	/// A colour written as #RRGGBB or #AARRGGBB, held as ARGB.
	/// </summary>
	public class ColorToken : Token
	{
		public uint Color { get; set; }
	}

	/// <summary>
	/// A reference to an object: @0x... by id, @Name by technical name, @{guid} for a user.
	/// </summary>
	public class ReferenceToken : Token
	{
		public ReferenceKind Kind { get; set; }
		public ulong Id { get; set; }
		public string TechName { get; set; }
		public Guid Guid { get; set; }
	}

	public class TokenList
	{
		public List<Token> Tokens { get; private set; }

		public TokenList(List<Token> aTokens)
		{
			Tokens = aTokens;
		}

		/// <summary>
		/// Returns the token at the index; any index past the end gives the closing end token.
		/// </summary>
		public Token GetToken(int aIndex)
		{
			return aIndex >= 0 && aIndex < Tokens.Count ? Tokens[aIndex] : Tokens[Tokens.Count - 1];
		}

		/// <summary>
		/// Copies aCount tokens from aStart into a new list that ends with an end-of-stream token.
		/// </summary>
		public TokenList GetRange(int aStart, int aCount)
		{
			var tokens = Tokens.GetRange(aStart, aCount);
			int position = aCount > 0 ? tokens[aCount - 1].Position + tokens[aCount - 1].Value.Length : GetToken(aStart).Position;
			tokens.Add(new DelimiterToken { Kind = DelimiterToken.DelimiterKind.EndOfStream, Value = string.Empty, Position = position });
			return new TokenList(tokens);
		}
	}

	/// <summary>
	/// A syntax error in a query, pointing at the token involved (null when there is none).
	/// </summary>
	public class ParseException : Exception
	{
		public Token Token { get; private set; }

		public ParseException(Token aToken, string aFormat, params object[] aArgs)
			: base(string.Format(aFormat, aArgs) + (aToken != null ? string.Format(" (at position {0})", aToken.Position) : string.Empty))
		{
			Token = aToken;
		}
	}
}
