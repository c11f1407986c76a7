/*
 * Describes one property of a model type for API callers, built from a parsed FieldDescriptor and
 * the type's ModelTypeDescriptor. The constructor fills every property once: built-in properties
 * take their read-only, calculated and enum data from the descriptor's property table, while
 * custom properties take theirs from the field and its FeatureInfo. Enum data is stored as a
 * value-to-name dictionary, which GetNameOfEnumValue reads directly and TryGetEnumValueByName
 * searches by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Elravo.Api.Parsing;

namespace Elravo.Api
{
	/// <summary>
	/// Immutable class that holds information about a property of
	/// an object.
	/// </summary>
	public class ObjectPropertyInfo
	{
		/// <summary>
		/// The data type of the property.
		/// </summary>
		public PropertyDataType DataType { get; private set; }

		/// <summary>
		/// Returns the data sub type of the property.
		/// </summary>
		public PropertyDataSubType DataSubType { get; private set; }

		/// <summary>
		/// True, if the property is read-only and should not be
		/// changed.
		/// </summary>
		public bool ReadOnly { get; private set; }

		/// <summary>
		/// True, if the property is a 'custom property'.
		/// False otherwise.
		/// </summary>
		public bool IsCustomProperty { get; private set; }

		/// <summary>
		/// True, if the property is a calculated property.
		/// </summary>
		public bool IsCalculated { get; private set; }

		/// <summary>
		/// True if the property supports storing expresso scripts
		/// (which have to be translated first and are only needed
		/// at runtime) instead of storing regular values.
		/// </summary>
		public bool SupportsExpressoScript { get; private set; }

		/// <summary>
		/// The name of the property. Is required to set/get it.
		/// Should be used as PropertyName in all function calls.
		/// </summary>
		public String Name { get; set; }

		/// <summary>
		/// Contains the enum values of the property, if the
		/// DataType is 'Enum'. Is null, if not.
		/// 
		/// This dictionary maps numeric values to their corresponding
		/// textual representation.
		/// </summary>
		public Dictionary<int, string> EnumValues { get; private set; }

		/// <summary>
		/// Describes one property of the given model type.
		/// </summary>
		/// <param name="aModelTypeDescriptor"></param>
		/// <param name="aField"></param>
		internal ObjectPropertyInfo(ModelTypeDescriptor aModelTypeDescriptor, FieldDescriptor aField)
		{
			DataType = aField.DataType;
			DataSubType = aField.DataSubType;
			Name = aField.FieldName;

			IsCustomProperty = aField.IsCustomProperty;
			if (!IsCustomProperty)
			{
				ModelPropertyInfo propInfo;
				// Built-in properties are keyed in lowercase, so "Text" is looked up as "text"; a
				// field missing from the table aborts construction with ModelNotConfigured.
				if (!aModelTypeDescriptor.Properties.TryGetValue(Name.ToLowerInvariant(), out propInfo))
				{
					throw new ElravoApiException(ErrorCode.ModelNotConfigured);
				}

				ReadOnly = propInfo.AlwaysReadonly;
			    IsCalculated = propInfo.Calculated;
                if (DataType == PropertyDataType.Enum)
                {
                    SetupEnumValues(propInfo.EnumValues);
                }
				// Only a built-in field named exactly "Expression" (case-sensitive), on a type
				// whose descriptor reports HasExpressionProperty, supports scripts; the custom
				// branch never sets this flag.
				SupportsExpressoScript = aField.FieldName == "Expression" && aModelTypeDescriptor.HasExpressionProperty;
			}
			else
			{
				// Custom properties are writable unless their sub type is Calculated, which makes
				// them both calculated and read-only.
				ReadOnly = false;
                if (DataType == PropertyDataType.Enum)
                {
                    SetupEnumValues(aField.FeatureInfo.EnumValues);
                }

				if (aField.DataSubType == PropertyDataSubType.Calculated)
				{
					IsCalculated = true;
					ReadOnly = true;
				} 
			}
		}

		private void SetupEnumValues(Dictionary<string, int> aNameToValueMap)
		{
			// Inverts the name-to-value map. If two names share a value, only one of them is kept
			// for that value.
			EnumValues = new Dictionary<int, string>(aNameToValueMap.Count);
			foreach (var it in aNameToValueMap)
			{
				EnumValues[it.Value] = it.Key;
			}
		}

		/// <summary>
		/// For enum values this function returns the name of the object, that is
		/// hold in aVal, else it returns null if this is no Enum or aVal is null.
		/// </summary>
		/// <param name="aVal"></param>
		/// <returns></returns>
		public string GetNameOfEnumValue(object aVal)
		{
			if (EnumValues == null || aVal == null)
			{
				return null;
			}

            // aVal goes through Convert.ToInt32, so a boxed enum, a long or a numeric string all
            // work. A value with no entry yields null, the same as a non-enum property.
            int intVal = Convert.ToInt32(aVal);
            string strVal;
            if (!EnumValues.TryGetValue(intVal, out strVal))
            {
                return null;
            }

            return strVal;
		}

        /// <summary>
        /// Tries to convert the passed enum string to its numeric value
        /// and returns true, if successful, false otherwise.
        /// </summary>
        /// <param name="aName"></param>
        /// <param name="aValue"></param>
        /// <returns></returns>
	    public bool TryGetEnumValueByName(string aName, out int aValue)
	    {
	        // Linear scan over the names using case-sensitive equality; the first match returns
	        // its key, and aValue is 0 when nothing matches or the property is no enum.
	        foreach (var it in EnumValues ?? new Dictionary<int, string>())
	        {
                if (it.Value == aName)
                {
                    aValue = it.Key;
                    return true;
                }
	        }
	        aValue = 0;
	        return false;
	    }
	}
}
