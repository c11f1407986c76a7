/*
 * Reads parts of a tokenized query out of a TokenList by index. Most parse methods take a start
 * index, consume tokens and return the index of the next unread token, so callers chain them from
 * left to right. ParseFieldName builds a FieldDescriptor, ParseRelation maps operator words to a
 * CommonFilterRelation through a lookup the static constructor builds once, and ParseObjectList
 * with ParseAndAddObject collects object ids from references, tech names, integers or the context
 * object. Each failure throws a ParseException that points at the token involved.
 * ApiFieldDescriptor and ObjectReference are small holders for these results.
 */
using System;
using System.Collections.Generic;
using Elravo.Api.Filters;
using Elravo.Utils;
using Elravo.Utils.Exceptions;
using System.Linq;
using Elravo.Api;
using PropertyDataType = Elravo.Api.PropertyDataType;

namespace Elravo.Api.Parsing
{
    /// <summary>
    /// A field descriptor describes the name of a single column.
    /// </summary>
    public class FieldDescriptor
    {
        /// <summary>
        /// Only code in this assembly can create descriptors; ParseFieldName creates one on every
        /// call.
        /// </summary>
        internal FieldDescriptor()
        {
            // A new descriptor sorts ascending unless a caller sets SortDirection afterwards.
            SortDirection = SortDirection.Ascending;
        }


        /// <summary>
        /// Gets or sets the sort index.
        /// </summary>
        /// <value>
        /// The sort index.
        /// </value>
        public int Index { get; set; }

        /// <summary>
        /// Set to true, if a group is inverted (negated)
        /// </summary>
        public bool InvertGroup { get; set; }

        /// <summary>
        /// Gets or sets the name of the field.
        /// </summary>
        /// <value>
        /// The name of the field.
        /// </value>
        public string FieldName { get; set; }

        /// <summary>
        /// Gets or sets the name of the group the field is in.
        /// </summary>
        /// <value>
        /// The name of the group.
        /// </value>
        public string FeatureName
        {
            get { return mFeatureName; }
            set
            {
                mFeatureName = value;
                // IsCustomProperty tracks FeatureName. A non-empty group sets it to true, and null
                // or "" sets it back to false. Its setter is private and is only called here, so
                // the flag always matches the current group.
                IsCustomProperty = !string.IsNullOrEmpty(FeatureName);
            }
        }

        /// <summary>
        /// Gets or sets a boolean if all fields of a group should be queried
        /// </summary>
        public bool AllFields { get; set; }


        /// <summary>
        /// Gets or sets a boolean if the property has a custom feature or not
        /// </summary>
        /// <value>
        /// True if the property has a custom feature
        /// </value>    
        public bool IsCustomProperty { get; private set; }
 
        /// <summary>
        /// Backing field for SortDirection; the setter stores any value without checks.
        /// </summary>
        private Utils.SortDirection mSortDirection;
        /// <summary>
        /// Gets or sets the sort direction.
        /// </summary>
        /// <value>
        /// The sort direction.
        /// </value>
        public Utils.SortDirection SortDirection
        {
            get { return mSortDirection; }
            set
            {
                mSortDirection = value;
            }
        }

        /// <summary>
        /// Gets or sets the entry token.
        /// </summary>
        /// <value>
        /// The entry token.
        /// </value>
        public Token EntryToken { get; set; }

        /// <summary>
        /// Gets or sets the type of the data.
        /// </summary>
        /// <value>
        /// The type of the data.
        /// </value>
        public PropertyDataType DataType
        {
            get
            {
                // An attached FeatureInfo takes precedence. A value assigned to DataType is still
                // kept in mDataType but is only returned while FeatureInfo is null.
                if (FeatureInfo != null)
                {
                    return FeatureInfo.DataType;
                }
                return mDataType;
            }
            set
            {
                mDataType = value;
            }
        }

        private PropertyDataSubType mDataSubType;
        /// <summary>
        /// Gets or sets the sub type of the data (only valid for object types)
        /// /// </summary>
        /// <value>
        /// The sub type of the data.
        /// </value>
        public PropertyDataSubType DataSubType
        {
            get
            {
                // Same rule as DataType: FeatureInfo's subtype wins, and the stored mDataSubType
                // is only used while FeatureInfo is null.
                if (FeatureInfo != null)
                {
                    return FeatureInfo.DataSubType;
                }
                return mDataSubType;
            }
            set
            {
                mDataSubType = value;
            }
        }

        /// <summary>
        /// Gets or sets the feature information that belongs to the custom property
        /// </summary>
        /// <value>
        /// The feature information of the custom feature
        /// </value>
        public FeatureInfo FeatureInfo { get; set; }

        /// <summary>
        /// Returns the field name with the potential group name "group.field'.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
        /// </returns>
        public override string ToString()
        {
            // Example: FeatureName "Meta" with FieldName "Author" gives "Meta.Author". The
            // wildcard form from ParseFieldName has a null FieldName, and null concatenates as
            // empty, so it gives "Meta.".
            if (!string.IsNullOrEmpty(FeatureName))
            {
                return FeatureName + "." + FieldName;
            }
            return FieldName;
        }

        private string mFeatureName;
        private PropertyDataType mDataType;
    }

    /// <summary>
    /// Wrapper for field descriptors that are returned through APIs.
    /// </summary>
    public class ApiFieldDescriptor
    {
        /// <summary>
        /// Holds a reference to the descriptor, so every property below reads the descriptor's
        /// current values on each access.
        /// </summary>
        private readonly FieldDescriptor mFieldDescriptor;

        /// <summary>
        /// Field name
        /// </summary>
        public string FieldName { get { return mFieldDescriptor.ToString(); } }

        public PropertyDataType DataType { get { return mFieldDescriptor.DataType; } }

        public bool IsCustomProperty { get { return mFieldDescriptor.IsCustomProperty; } }

        /// <summary>
        /// Stores the descriptor that the read-only properties forward to.
        /// </summary>
        internal ApiFieldDescriptor(FieldDescriptor aDesc)
        {
            mFieldDescriptor = aDesc;
        }
     }    

    /// <summary>
    /// Tools for parsing tokenized database queries.
    /// </summary>
    public static class ParsingHelper
    {
        /// <summary>
        /// Lists the accepted spellings for each relation. Negated forms start with "!", which is
        /// the same prefix ParseRelation adds after a 'not' keyword. Every key is lowercase because
        /// ParseRelation lowercases the identifier before the lookup.
        /// </summary>
        private static readonly Dictionary<CommonFilterRelation, string[]> sRelOpNames =
            new Dictionary<CommonFilterRelation, string[]>
                {
                    {CommonFilterRelation.Equal, new[] {"eq", "equal"}},
                    {CommonFilterRelation.NotEqual, new[] {"neq", "!equal"}},
                    {CommonFilterRelation.Less, new[] {"lt", "less"}},
                    {CommonFilterRelation.LessOrEqual, new[] {"lte", "lessorequal"}},
                    {CommonFilterRelation.Greater, new[] {"gt", "greater"}},
                    {CommonFilterRelation.GreaterOrEqual, new[] {"gte", "greaterorequal"}},
                    {CommonFilterRelation.BeginsWith, new[] {"begins", "beginswith", "startswith"}},
                    {CommonFilterRelation.DoesNotBeginWith, new[] {"!begins", "!beginswith", "!startswith"}},
                    {CommonFilterRelation.EndsWith, new[] {"ends", "endswith"}},
                    {CommonFilterRelation.DoesNotEndWith, new[] {"!ends", "!endswith"}},
                    {CommonFilterRelation.Contains, new[] {"contains"}},
                    {CommonFilterRelation.DoesNotContain, new[] {"!contains"}},
                    {CommonFilterRelation.MatchRegex, new[] {"matches"}},
                    {CommonFilterRelation.DoesNotMatchRegex, new[] {"!matches"}},
                    {CommonFilterRelation.ContainsAny, new[] {"anyof"}},
                    {CommonFilterRelation.ContainsNonOf, new[] {"noneof"}},
                    {CommonFilterRelation.ContainsAll, new[] {"allof"}},
                    {CommonFilterRelation.IsSet, new[] {"isset"}},
                    {CommonFilterRelation.IsNotSet, new[] {"!isset"}},
                    {CommonFilterRelation.IsEmpty, new[] {"isempty"}},
                    {CommonFilterRelation.IsNotEmpty, new[] {"!isempty"}}
                };

        /// <summary>
        /// Reverse index from each spelling to its relation; the static constructor fills it from
        /// sRelOpNames.
        /// </summary>
        private static readonly Dictionary<string, CommonFilterRelation> sNameToRelOpMap =
            new Dictionary<string, CommonFilterRelation>();

        static ParsingHelper()
        {
            // Turns every alias of every relation into its own key. The indexer assignment does
            // not throw on a repeated alias; the last entry written wins.
            foreach (var entry in sRelOpNames)
            {
                foreach (var optStr in entry.Value)
                {
                    sNameToRelOpMap[optStr] = entry.Key;
                }
            }
        }

        /// <summary>
        /// Returns a new list of every accepted spelling, including the "!" forms, so a caller can
        /// change it without touching the lookup.
        /// </summary>
        public static List<string> GetRelopNames()
        {
            return new List<string>(sNameToRelOpMap.Keys);
        }

        /// <summary>
        /// Parses a field descriptor from a list of tokens that represent a db query.
        /// </summary>
        /// <param name="aTokens">The token list that represents a db query.</param>
        /// <param name="aTokenIndex">The token index where the field descriptor starts.</param>
        /// <param name="aFieldDescriptor">The field descriptor.</param>
        /// <returns>The token index of the token following the field descriptor.</returns>
        public static int ParseFieldName(TokenList aTokens, int aTokenIndex, out FieldDescriptor aFieldDescriptor)
        {
            // Plain form: wildcards are not accepted and a leading 'not' is not consumed.
            return ParseFieldName(aTokens, aTokenIndex, false, false, out aFieldDescriptor);            
        }
        
        /// <summary>
        /// Parses a field name. This might return
        /// <list>
        /// <item>the sime field name</item>
        /// <item>the field group and the field name</item>
        /// </list>
        /// </summary>
        /// <param name="aTokens">The token list.</param>
        /// <param name="aTokenIndex">Index of the current token.</param>
        /// <param name="aAllowWildcard">if set to <c>true</c> [allow wildcard].</param>
        /// <param name="aFieldDescriptor">The field descriptor.</param>
        /// <returns>The new token index.</returns>
        /// <exception cref="ParseException">Thrown when the provided string does not represent a valid field name.</exception>
        public static int ParseFieldName(TokenList aTokens, int aTokenIndex, bool aAllowWildcard, bool aInvertAllowed,
                                         out FieldDescriptor aFieldDescriptor)
        {
            aFieldDescriptor = new FieldDescriptor();

            Token token = aTokens.GetToken(aTokenIndex);
            // A leading 'not' is only consumed when aInvertAllowed is true. Otherwise the 'not'
            // token reaches the identifier check below and fails it.
            if (aInvertAllowed && token.IsReservedWord(ReservedWordToken.ReservedWords.Not))
            {
                aFieldDescriptor.InvertGroup = true;
                aTokenIndex++;
                token = aTokens.GetToken(aTokenIndex);
            }

            // The first token must be an identifier; the error points at whatever token is found
            // there instead.
            var idToken = token as IdentifierToken;
            if (idToken == null)
            {
                throw new ParseException(token, "{{InvalidIdentifierToken}}Expecting an identifier, but found '{0}'.",
                                         token.Value);
            }
            aFieldDescriptor.FieldName = idToken.Identifier;
            aFieldDescriptor.EntryToken = idToken;

            aTokenIndex++;

            // Looks at the token after the identifier to choose between the wildcard, dotted and
            // plain forms.
            token = aTokens.GetToken(aTokenIndex);

            // Wildcard form: a Star operator token directly after the identifier. Example: "Meta"
            // at index 3 and "*" at 4 give FeatureName "Meta", FieldName null and AllFields true,
            // and the method returns 5.
            if (aAllowWildcard && token.IsOperatorToken(OperatorToken.OperatorKind.Star))
            {
                /* 
                 * (group).* : query all records in the current output table that belong 
                 * to the specified group. This is a 'LEFT' operation where all values 
                 * are queried.
                 */
                aTokenIndex++;
                // Moves the identifier into the group slot, which also sets IsCustomProperty
                // through the FeatureName setter.
                aFieldDescriptor.FeatureName = aFieldDescriptor.FieldName;
                aFieldDescriptor.FieldName = null;
                aFieldDescriptor.AllFields = true;
                return aTokenIndex;
            }

            // Dotted form: identifier, Dot, identifier. Example: "Meta" at 3, "." at 4 and
            // "Author" at 5 give FeatureName "Meta" and FieldName "Author", and the method returns
            // 6. With no dot, the plain name returns 4 and FeatureName stays null.
            if (token.IsOperatorToken(OperatorToken.OperatorKind.Dot))
            {
                /*
                 * The current output table must contain the column with the name 
                 * defined through the 'FieldGroup' parameter together with a 'Reference'
                 * column.
                 */
                aTokenIndex++;
                token = aTokens.GetToken(aTokenIndex);
                idToken = token as IdentifierToken;
                if (idToken == null)
                {
                    throw new ParseException(token, "{{InvalidIdentifierToken}}Expecting an identifier, but found '{0}'.",
                                             token.Value);
                }
                aTokenIndex++;

                // Assigns the group before replacing FieldName, because the group is the first
                // identifier and FieldName still holds it at this point.
                aFieldDescriptor.FeatureName = aFieldDescriptor.FieldName;
                aFieldDescriptor.FieldName = idToken.Identifier;
            }

            return aTokenIndex;
        }

        /// <summary>
        /// Parses a common filter relation.
        /// </summary>
        /// <param name="aTokenList">The token list.</param>
        /// <param name="aTokenIndex">Index of the token where comparison operators are expected.</param>
        /// <param name="aAllowedRelations">The allowed relations.</param>
        /// <param name="aRelation">The comparison operator.</param>
        /// <returns>
        /// The new token index.
        /// </returns>
        /// <exception cref="ParseException">When parsing went wrong.</exception>
        public static int ParseRelation(TokenList aTokenList, int aTokenIndex, CommonFilterRelation[] aAllowedRelations,
                                        out CommonFilterRelation aRelation)
        {
            // The first token is kept in opToken, so unknown-operator and unsupported errors point
            // at the start of the operator, including a 'not' before it.
            Token opToken = aTokenList.GetToken(aTokenIndex);
            Token tmpToken = opToken;
            bool invert = false;
            // A 'not' keyword before the operator word negates it by adding a "!" prefix to the
            // name that is looked up.
            if (tmpToken.IsReservedWord(ReservedWordToken.ReservedWords.Not))
            {
                invert = true;
                aTokenIndex++;
                tmpToken = aTokenList.GetToken(aTokenIndex);
            }
            var op = tmpToken as IdentifierToken;
            if (op == null)
            {
                throw new ParseException(tmpToken, "{{InvalidOperator}}Expected a valid comparison operator, but found '{0}'.",
                                         tmpToken.Value);
            }
            aTokenIndex++;
            // Example: "not" followed by "BeginsWith" builds "!beginswith", which maps to
            // DoesNotBeginWith. "not neq" builds "!neq", which is not a key, so it fails as an
            // unknown operator.
            string opName = (invert ? "!" : String.Empty) + (op.Identifier.ToLowerInvariant());
            CommonFilterRelation relop;
            if (!sNameToRelOpMap.TryGetValue(opName, out relop))
            {
                throw new ParseException(opToken, "{{UnknownOperator}}The comparison operator '{0}' is not recognized.",
                                         opName);
            }
            // The caller passes only the relations that fit the field's data type. A known
            // operator outside that set is rejected with a different message than an unknown one.
            if (!aAllowedRelations.Contains( relop))
            {
                throw new ParseException(opToken, "{{UnsupportedRelation}}The supplied comparison operator '{0}' does not support this data type.", opName);
            }
            // The out value is assigned only after both checks pass.
            aRelation = relop; // DB-Query comparator.


            // After the operator a comma is consumed and the returned index points past it. A
            // DelimiterToken is left unread and the returned index points at it. Any other token
            // is an error.
            tmpToken = aTokenList.GetToken(aTokenIndex);
            if (tmpToken.IsOperatorToken(OperatorToken.OperatorKind.Comma))
            {
                return aTokenIndex + 1;
            }
            if (tmpToken is DelimiterToken)
            {
                // later someone has to check for this to be a 'closing parenthesis'
                return aTokenIndex;
            }
            else
            {
                throw new ParseException(tmpToken,
                                         "{{ParametersExpectCommaOrEnd}}Expected either ',' or the end of the parameters, but found: '{0}'.",
                                         tmpToken.Value);
            }
        }

        /// <summary>
        /// Parses a custom relation.
        /// </summary>
        /// <param name="aTokenList">The token list.</param>
        /// <param name="aTokenIndex">Index of the token where comparison operators are expected.</param>
        /// <param name="aRelation">The comparison operator.</param>
        /// <param name="aEndReached">True if the end of the function parameter list was reached</param>
        /// <returns>
        /// The new token index.
        /// </returns>
        /// <exception cref="ParseException">When parsing went wrong.</exception>
        public static int ParseCustomRelation<TEnumType>(TokenList aTokenList, int aTokenIndex, out TEnumType aRelation, out bool aEndReached)
        {
            Token tmpToken = aTokenList.GetToken(aTokenIndex);
            // Enum.Parse runs with ignoreCase true, so "Contains" and "contains" give the same
            // value. Unlike ParseRelation, this method handles no 'not' prefix.
            Type t = typeof(TEnumType);

            aRelation = default(TEnumType);

            var op = tmpToken as IdentifierToken;
            if (op == null)
            {
                throw new ParseException(tmpToken, "{{InvalidOperator}}Expected a valid comparison operator, but found '{0}'.",
                                         tmpToken.Value);
            }
            aTokenIndex++;
            try
            {
                // Enum.Parse throws for a name that is not defined, and also when TEnumType is not
                // an enum at all. The catch reports both cases as a disallowed operator at the
                // operator token.
                aRelation = (TEnumType)Enum.Parse(t, op.Identifier, true);
            }
            catch
            {
                throw new ParseException(op, "{{DisallowedOperator}}The comparison operator '{0}' is not allowed.",
                                         op.Identifier);                
            }

            // Same tail as ParseRelation. aEndReached tells the caller which case applied: false
            // after a consumed comma, true at an unread delimiter.
            tmpToken = aTokenList.GetToken(aTokenIndex);
            if (tmpToken.IsOperatorToken(OperatorToken.OperatorKind.Comma))
            {
                aEndReached = false;
                return aTokenIndex + 1;
            }
            if (tmpToken is DelimiterToken)
            {
                // later someone has to check for this to be a 'closing parenthesis'
                aEndReached = true;
                return aTokenIndex;
            }
            else
            {
                throw new ParseException(tmpToken,
                                         "{{ParametersExpectCommaOrEnd}}Expected either ',' or the end of the parameters, but found: '{0}'.",
                                         tmpToken.Value);
            }
        }

        /// <summary>
        /// Ensures that the end of parameters list has been reached. (Ensures the next token is a closing bracket)
        /// </summary>
        /// <param name="aTokenList">The token list.</param>
        /// <param name="aTokenIndex">Index of the token where comparison operators are expected.</param>
        public static void EnsureEndOfList(TokenList aTokenList, int aTokenIndex)
        {
            // Only the position is checked, not the kind of token found there. Example: with 10
            // tokens, an index of 9 or more passes, while index 8 throws and points at token 8.
            if (aTokenIndex >= aTokenList.Tokens.Count - 1)
            {
                return;
            }
            var token = aTokenList.GetToken(aTokenIndex);
            throw new ParseException(token, "{{ExpectEndOfList}}Expected end of list, but found '{0}'.", token.Value);
        }

        /// <summary>
        /// Starts with a balance of 1, as if the opening parenthesis has already been read, and
        /// scans forward from aIndex. It returns the index just before the matching close
        /// parenthesis. Example: for "a ( b ) )" starting at aIndex, the balance goes 2, then 1,
        /// then 0 at aIndex+4, so the result is aIndex+3. A close parenthesis right at aIndex gives
        /// aIndex-1, an empty list.
        /// </summary>
        public static int FindEndToken(TokenList aTokens, Token aStartToken, int aIndex)
        {
            int balance = 1;
            int pos = aIndex;
            while (true)
            {
                var token = aTokens.GetToken(pos);
                if (token.IsEndOfStream())
                {
                    // Reaching the end of the stream before the balance hits zero reports the
                    // error at the opening token, not at the end.
                    throw new ParseException(aStartToken,
                                             "Unexpected end of query while searching for the end of parameter list starting here");
                }
                if (token.IsCloseParenthesis())
                {
                    balance--;
                    if (balance == 0)
                    {
                        return pos - 1;
                    }
                }
                if (token.IsOpenParenthesis())
                {
                    balance++;
                }
                pos++;
            }
        }

        /// <summary>
        /// A delimiter right at the start means an empty list, and the index comes back unchanged.
        /// Otherwise the method alternates one object and one separator until a delimiter, which is
        /// left unread. Example: "12 , )" fails because the trailing comma makes ParseAndAddObject
        /// see ")" as the next item.
        /// </summary>
        public static int ParseObjectList(TokenList aTokens, int aTokenIndex, ObjectProxy aSelfObject,
                                          ICollection<ulong> aIdList)
        {
            var token = aTokens.GetToken(aTokenIndex);
            if (token is DelimiterToken)
            {
                // there are no ids. Return the end of the bracket 
                return aTokenIndex;
            }
            do
            {
                aTokenIndex = ParseAndAddObject(aTokens, aTokenIndex, aSelfObject, aIdList);
            } while (!ParseSeparatorOrEndOfList(aTokens, ref aTokenIndex));
            return aTokenIndex;
        }

        /// <summary>
        /// Returns true at a delimiter without moving the index. It returns false after consuming a
        /// comma, with aTokenIndex advanced past it through the ref parameter.
        /// </summary>
        public static bool ParseSeparatorOrEndOfList(TokenList aTokens, ref int aTokenIndex)
        {
            var token = aTokens.GetToken(aTokenIndex);
            if (token is DelimiterToken)
            {
                // we're done
                return true;
            }
            if (!token.IsOperatorToken(OperatorToken.OperatorKind.Comma))
            {
                throw new ParseException(token, "{{ExpectedComma}}A separator ',' was expected, but '{0}' was found.", token.Value);
            }
            aTokenIndex++;
            return false;
        }

        /// <summary>
        /// Tries four forms in order: a ReferenceToken (by tech name or by id), a bare identifier
        /// used as a tech name, an integer literal used as an id, and 'self' when aSelfObject is
        /// not null. Every form except 'self -&gt;' uses exactly one token.
        /// </summary>
        public static int ParseAndAddObject(TokenList aTokens, int aTokenIndex, ObjectProxy aSelfObject, ICollection<ulong> aIdList)
        {
            Token token = aTokens.GetToken(aTokenIndex);
            var referenceToken = token as ReferenceToken;
            if (referenceToken != null)
            {
                switch (referenceToken.Kind)
                {
                    case ReferenceKind.TechName:
                        // A tech name must resolve to exactly one object; otherwise the
                        // ParseException is thrown before anything is added.
                        AddIdFromTechName(aIdList, referenceToken, referenceToken.TechName);
                        break;
                    case ReferenceKind.Id:
                        aIdList.Add(referenceToken.Id);
                        break;
                    default:
                        throw new ParseException(token, "{{UnsupportedReferenceType}}References of type '{0}' are not supported.",
                                                 referenceToken.Kind);
                }
                return aTokenIndex + 1;
            }
            var idToken = token as IdentifierToken;
            if (idToken != null)
            {
                AddIdFromTechName(aIdList, idToken, idToken.Identifier);
                return aTokenIndex + 1;
            }
            
            var intToken = token as IntegerNumberToken;
            if (intToken != null)
            {
                // A negative literal makes Convert.ToUInt64 throw OverflowException instead of a
                // ParseException.
                aIdList.Add(Convert.ToUInt64(intToken.NumberValue));
                return aTokenIndex + 1;
            }

            // self
            if (aSelfObject != null)
            {
                var selfToken = token as ReservedWordToken;
                if (selfToken != null && selfToken.Word == ReservedWordToken.ReservedWords.Self)
                {
                    // 'self' followed by the dereference operator means "the object that self's
                    // reference field points to". A lone 'self' adds the context object's own id.
                    var tmpToken = aTokens.GetToken(aTokenIndex + 1);
                    if (tmpToken.IsOperatorToken(OperatorToken.OperatorKind.Dereference))
                    {
                        FieldDescriptor fieldDescriptor;
                        // Parsing starts two tokens past 'self' to skip the dereference operator.
                        // Example: 'self' at 7, '->' at 8 and a plain field at 9 returns 10.
                        int result = ParseFieldName(aTokens, aTokenIndex + 2, out fieldDescriptor);
                        // The data type check below reads DataType after the descriptor has passed
                        // through ModelTypeRegistry.SetupColumnType.
                        ModelTypeRegistry.SetupColumnType(fieldDescriptor, null);
                        if (fieldDescriptor.DataType != PropertyDataType.Reference)
                        {
                            throw new ParseException(aTokens.GetToken(aTokenIndex + 2),
                                                     "{{ReferenceDataTypeExpected}}Expected a reference data-type but given property is not.");
                        }
                        // When the field's value is not an ObjectProxy, for example when it is
                        // empty, nothing is added but parsing still succeeds. The list can
                        // therefore end up shorter than the number of items parsed.
                        var referencedObject = aSelfObject.GetValue(fieldDescriptor) as ObjectProxy;
                        if (referencedObject != null)
                        {
                            aIdList.Add(referencedObject.Id);
                        }
                        return result;
                    }
                    aIdList.Add(aSelfObject.Id);
                    return aTokenIndex + 1;
                }
            }


            throw new ParseException(token, "{{ExpectedReferenceToken}}Unexpected token '{0}' found when a reference was expected.",
                                     token.Value);
        }

        /// <summary>
        /// Resolves the tech name and adds the id only after the resolution succeeds.
        /// </summary>
        public static void AddIdFromTechName(ICollection<ulong> aIdList, Token aRefToken, string aTechName)
        {
            ulong id = ResolveUniqueObjectTechname(aRefToken, aTechName);
            aIdList.Add(id);
        }
        public static ulong ResolveUniqueObjectTechname(Token aRefToken, string aTechName)
        {
            ulong id;
            // Exactly one hit is required. Zero or several hits throw, and the message includes
            // the count, for example "0 hits" for an unknown name.
            int num = ApiHelper.ResolveObjectTechName(aTechName, out id);
            if (num != 1)
            {
                throw new ParseException(aRefToken,
                                         "{{AmbigiousObjectReference}}'{0}' does not refer to a single object: {1} hits have been found.",
                                         aTechName, num);
            }
            return id;
        }

        /// <summary>
        /// A null token returns 0 rather than throwing. An id is returned as it is, and a tech name
        /// must resolve to exactly one object.
        /// </summary>
        public static ulong GetReferencedId(ReferenceToken aRefToken)
        {
            if (aRefToken == null)
            {
                return 0;
            }
            switch (aRefToken.Kind)
            {
                case ReferenceKind.Id:
                    return aRefToken.Id;
                case ReferenceKind.TechName:
                    return ResolveUniqueObjectTechname(aRefToken, aRefToken.TechName);
                default:
                    throw new ParseException(aRefToken, "{{UnsupportedReferenceType}}References of type '{0}' are not supported.",
                                             aRefToken.Kind);
            }
        }

        /// <summary>
        /// Only Equal and NotEqual are restricted. A count of 0 or 1 passes, while 2 or more throws
        /// and points at aStartIndex. Other relations accept any count.
        /// </summary>
        public static void EnsureSingleElementForEquality(TokenList aTokens, int aStartIndex, CommonFilterRelation aRelation, int aCount)
        {
            if (aRelation == CommonFilterRelation.Equal || aRelation == CommonFilterRelation.NotEqual)
            {
                if (aCount > 1)
                {
                    throw new ParseException(aTokens.GetToken(aStartIndex), "{{UniqueInputForEquality}}Only one single element is allowed as input for 'equal' and 'not equal' comparison, but we found {0} elements.", aCount);
                }
            }
        }

        /// <summary>
        /// A null context object and one whose ObjectType is None are both rejected with the same
        /// error.
        /// </summary>
        public static void EnsureValidSelfObject(Token aRefToken, ObjectProxy aSelfObject)
        {
            if (aSelfObject == null || aSelfObject.ObjectType == ObjectType.None)
            {
                throw new ParseException(aRefToken, "{{SelfReferencedButNotSet}}Query uses a context object, but no object was given.");
            }
        }

        /// <summary>
        /// Accepts a literal string, which consumes one token, or 'self -&gt; field' with a Text
        /// field, which reads that field from the context object. Unlike ParseAndAddObject, a
        /// 'self' without a usable context object throws here.
        /// </summary>
        public static int ParseTextValue(TokenList aTokens, int aIndex, ObjectProxy aSelfObject, out string aText)
        {
            Token value = aTokens.GetToken(aIndex);
            var textToken = value as LiteralStringToken;
            if (textToken != null)
            {
                aText = textToken.LiteralText;
                return aIndex + 1;
            }
            if (value.IsReservedWord(ReservedWordToken.ReservedWords.Self))
            {
                EnsureValidSelfObject(value, aSelfObject);
                aIndex ++;
                value = aTokens.GetToken(aIndex);
                if (!value.IsDereference())
                {
                    throw new ParseException(value, "{{ExpectedDeref}}The dereferencing symbol ('->') was expected, but '{0}' was found.",
                                             value.Value);
                }
                aIndex ++;
                FieldDescriptor fieldDescriptor;
                int result = ParseFieldName(aTokens, aIndex, out fieldDescriptor);
                ModelTypeRegistry.SetupColumnType(fieldDescriptor, null);
                // At this point value still holds the '->' token, so a wrong data type is reported
                // at the dereference symbol, not at the field name.
                if (fieldDescriptor.DataType != PropertyDataType.Text)
                {
                    throw new ParseException(value, "{{ExpectedTextDataType}}Expecting 'Text' data-type, but found '{0}'.",
                                             fieldDescriptor.DataType);
                }
                object objText = aSelfObject.GetValue(fieldDescriptor);
                // A null field value becomes an empty string; any other value is converted with
                // ToString.
                aText = (objText ?? string.Empty).ToString();
                return result;
            }
            throw new ParseException(value, "{{Compare.LiteralTextExpected}}Expecting a literal string, but found '{0}'",
                                     value.Value);
        }
    }

    /// <summary>
    /// Kind says which payload property is meaningful. Each constructor sets one payload and a
    /// matching kind, and the parameterless one gives Undefined with Id 0. The string constructor
    /// takes its kind from the caller, so Value can be paired with any kind.
    /// </summary>
    public class ObjectReference
    {
        public ObjectReference()
        {
            Id = 0;
            Kind = ReferenceKind.Undefined;
        }
        
        public ObjectReference(ulong aId)
        {
            Id = aId;
            Kind = ReferenceKind.Id;
        }
        public ObjectReference(Guid aGuid)
        {
            Guid = aGuid;
            Kind = ReferenceKind.Guid;
        }

        public ObjectReference(string aValue, ReferenceKind aKind)
        {
            Value = aValue;
            Kind = aKind;
        }

        public ObjectReference(int aValue)
        {
            NumericValue = aValue;
            Kind = ReferenceKind.Int;
        }

        public ReferenceKind Kind { get; set; }
        public ulong Id { get; set; }
        public Guid Guid { get; set; }
        public string Value { get; set; }
        public int NumericValue { get; set; }
    }
}
