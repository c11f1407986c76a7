/*
 * The library's own small types: the data types and sub types of properties, the kinds of objects
 * the API reports, the property groups that GetAvailableProperties lists, the API's error codes
 * with their exception, and the hooks a SearchSink can be given.
 */
using System;
using System.Collections.Generic;
using Elravo.ModelFramework;

namespace Elravo.Api
{
	/// <summary>
	/// Data type of a property. The files name some types in more than one way, so the other names
	/// stand for the same values.
	/// </summary>
	public enum PropertyDataType
	{
		None,
		Text,
		Integer,
		FloatingPoint,
		Boolean,
		DateTime,
		Enum,
		Color,
		Reference,
		ObjectList,
		Int = Integer,
		RGBA = Color,
		Object = Reference,
		ObjectReference = Reference,
		Slot = Reference,
		MultipleObjectReference = ObjectList,
		ObjectStrip = ObjectList,
	}

	/// <summary>
	/// Sub type of a property: what a reference list holds, and whether a value is a script, a
	/// query result or calculated.
	/// </summary>
	public enum PropertyDataSubType
	{
		None,
		Object,
		Attachment,
		Asset,
		Query,
		Expresso,
		Calculated,
	}

	/// <summary>
	/// Kind of an object as the API reports it.
	/// </summary>
	public enum ObjectType
	{
		None,
		NoModel,
		Project,
		ObjectDefinition,
		Flow,
		Dialogue,
		DialogueFragment,
		Location,
		LocationText,
		Namespace,
		Asset,
	}

	/// <summary>
	/// Which properties GetAvailableProperties lists: those of the model's class, those of its
	/// template, or both.
	/// </summary>
	[Flags]
	public enum PropertyFilter
	{
		Base = 1,
		Cmt = 2,
		BaseAndCmt = Base | Cmt,
	}

	public enum ErrorCode
	{
		InternalError,
		AccessDenied,
		AttributeDoesntExist,
		CannotRemovePin,
		ColumnNotFound,
		CouldNotConvertValue,
		ExpectedConnectableObject,
		InvalidObjectForStrip,
		InvalidTemplateType,
		ModelNotConfigured,
		ModelNotFound,
		OperationNotValid,
		OutOfRange,
		ProxyNotFound,
		QueryFailed,
		QuerySyntaxError,
		ScriptingError,
		ScriptingNotSupported,
		UnsupportedAction,
		UnsupportedFeature,
	}

	/// <summary>
	/// The error every API call reports, with its code.
	/// </summary>
	public class ElravoApiException : Exception
	{
		public ErrorCode ErrorCode { get; private set; }

		public ElravoApiException(ErrorCode aErrorCode)
			: this(aErrorCode, aErrorCode.ToString())
		{
		}

		public ElravoApiException(ErrorCode aErrorCode, string aMessage)
			: base(aMessage)
		{
			ErrorCode = aErrorCode;
		}

		public ElravoApiException(ErrorCode aErrorCode, Exception aInnerException)
			: base(aErrorCode + ": " + aInnerException.Message, aInnerException)
		{
			ErrorCode = aErrorCode;
		}
	}

	/// <summary>
	/// The relation a filter tests between a property and the values of the query.
	/// </summary>
	public enum CommonFilterRelation
	{
		None,
		Equal,
		NotEqual,
		Less,
		LessOrEqual,
		Greater,
		GreaterOrEqual,
		Contains,
		DoesNotContain,
		BeginsWith,
		DoesNotBeginWith,
		EndsWith,
		DoesNotEndWith,
		MatchRegex,
		DoesNotMatchRegex,
		ContainsAll,
		ContainsAny,
		ContainsNonOf,
		IsSet,
		IsNotSet,
		IsEmpty,
		IsNotEmpty,
	}

	/// <summary>
	/// Maps each model a search reports to the models that go into the result (null skips it).
	/// </summary>
	public interface IMatchTransformer
	{
		void Initialize();
		void Deinitialize();
		List<BaseModel> Transform(BaseModel aModel);
	}

	/// <summary>
	/// Decides whether a reported model may go into the result set.
	/// </summary>
	public interface IResultSetPostFilter
	{
		bool IsValidResultSetModel(BaseModel aModel);
	}
}
