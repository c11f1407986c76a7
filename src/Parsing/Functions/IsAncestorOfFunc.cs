/*
 * Builds an IsAncestorOfFilter against one target object. The arguments are read left to right by
 * peeking at the next tokens: first the target (self or an object reference), then an optional
 * property name stored as AscendField, then up to two integers for the maximum and minimum
 * distance. The Name lists the target id in hex, the field or "Parent", and both distances.
 */
namespace Elravo.Api.Parsing.Functions
{
	using System;
	using System.Collections.Generic;

	using Api.Filters;
	using ModelFramework;
	using ModelFramework.Search;
	using Utils.Exceptions;

	/// <summary>
	/// Implements the "IsAncestorOf(...)" function that builds a filter for the query.
	/// </summary>
	/// <remarks>
	/// "IsAncestorOf(...)" -Function
	/// IsAncestorOf( !ObjectReference !self-placeholder [, MaxDistance = -1 [, MinDistance = 1 ] ] )
	/// </remarks>
	public class IsAncestorOfFunc : QueryFunction
	{
		///<summary>Initializes a new instance of <see cref="IsAncestorOfFunc"/>.</summary>
		public IsAncestorOfFunc()
		{
			FunctionName = "IsAncestorOf";
			AllowedPropertyTypes = null; // all types allowed
		}

		/// <summary>
		/// Creates a search filter to match entries.
		/// </summary>
		/// <param name="aField">Field descriptor with name and type of the property or feature name.</param>
		/// <param name="aTokens">Token list with relation operator and optional reference values.</param>
		/// <param name="aSelfObject"> The reference to the object that has the filter defined. </param>
		/// <returns>The filter</returns>
		public override FilterBase CreateSearchFilter(FieldDescriptor aField, TokenList aTokens, ObjectProxy aSelfObject)
		{
			var lFilter = new IsAncestorOfFilter();

			// check first parameter: ID(!, ...) or !self
			int i;
			Token lToken = aTokens.GetToken(0);
			// self is taken only when a self object exists. Otherwise the token goes to
			// ParseAndAddObject with a null self object.
			if (lToken.IsReservedWord(ReservedWordToken.ReservedWords.Self) && aSelfObject != null)
			{
				i = 1;
				lFilter.TargetId = aSelfObject.Id;
			}
			else
			{
				var lReferenceList = new List<UInt64>();
				// The parsed reference lands in the list and its first element becomes the target.
				// i is the index after it.
				i = ParsingHelper.ParseAndAddObject(aTokens, 0, null, lReferenceList);
				lFilter.TargetId = lReferenceList[0];
			}

			// check the second parameter: ID(, idref, ...) or !self , Id-Property-Name
			lToken = aTokens.GetToken(i);

			if (lToken.IsSeparator())
			{
				// are there two tokens after the first separator?
				Token lNextToken = aTokens.GetToken(i + 1);
				// An identifier after the comma is read as the property name. Anything else leaves
				// i on the comma for the distance checks below.
				if (lNextToken is IdentifierToken)
				{
					++i;
					// ok, they tokens are a comma and an identitfier token, so it must be the second argument
					FieldDescriptor lField;
					i = ParsingHelper.ParseFieldName(aTokens, i, out lField);
					// Prepares the parsed field's column type before the filter keeps it.
					ModelTypeRegistry.SetupColumnType(lField, null);
					lFilter.AscendField = lField;

					lToken = aTokens.GetToken(i);
				}
			}

			// if there is a comma, there must be a third parameter
			if (lToken.IsSeparator())
			{
				// are there two tokens after the first separator?
				Token lNextToken = aTokens.GetToken(i + 1);
				var lIntToken = lNextToken as IntegerNumberToken;
				// A comma must be followed by an integer. For example, (self, 3, 1) gives
				// MaxDistance 3 and MinDistance 1, and (self, Link, 2) gives a field plus
				// MaxDistance 2.
				if (lIntToken != null)
				{
					// Values outside the Int32 range make Convert.ToInt32 throw OverflowException,
					// not a ParseException.
					lFilter.MaxDistance = Convert.ToInt32(lIntToken.NumberValue);
					i += 2;
					lToken = aTokens.GetToken(i);
				}
				else
				{
					throw new ParseException(lNextToken, "{{ExpectingInteger}}An integer value was expected but '{0}' was found.", lNextToken.Value);
				}
			}
			// if there is a comma, there must be a fourth parameter
			if (lToken.IsSeparator())
			{
				// are there two tokens after the first separator?
				Token lNextToken = aTokens.GetToken(i + 1);
				var lIntToken = lNextToken as IntegerNumberToken;
				if (lIntToken != null)
				{
					// No further distance is read after this one. A later comma is rejected by
					// EnsureEndOfList at i.
					lFilter.MinDistance = Convert.ToInt32(lIntToken.NumberValue);
					i += 2;
				}
				else
				{
					throw new ParseException(lNextToken, "{{ExpectingInteger}}An integer value was expected but '{0}' was found.", lNextToken.Value);
				}
			}

			// ensure that the parameter list is closed
			ParsingHelper.EnsureEndOfList(aTokens, i);
			lFilter.Name = string.Format("IsAncestorOf( 0x{0:X16}, {1}, {2}, {3})", lFilter.TargetId, lFilter.AscendField != null ? lFilter.AscendField.ToString() : "Parent", lFilter.MaxDistance, lFilter.MinDistance);
			return lFilter;
		}

	}
}
