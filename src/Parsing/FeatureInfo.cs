/*
 * Resolves a feature/property pair from a field descriptor into its home feature, the set of
 * templates that carry it, its data type and, for enumerations, its value table. The constructor
 * walks every template's feature overrides and maps each one to its home feature, checking the
 * name and property only on a home feature's first visit. DetectDataType runs only for the first
 * matching trait, so the type fields and the enum table come from that one trait. After the
 * constructor, IsInTemplate and GetEnumList only read the stored results, and nothing else in the
 * class writes them.
 */
namespace Elravo.Api.Parsing
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using Models.General.ModelCustomization;
	using Models.General.ModelCustomization.Tools;
	using ModelFramework;
	using Utils.Data;
	using Utils.Exceptions;
	using Utils.Manifests;

	/// <summary>
	/// Collects all information about one feature/property-name combination
	/// </summary>
	public class FeatureInfo
	{
		/// <summary>
		/// Set of template GUIDs that use this feature.
		/// </summary>
		private readonly HashSet<UInt64> mTemplatesWithFeature;

		/// <summary>
		/// String representation of the enumeration values (if it is an enumeration).
		/// NULL for other properties.
		/// </summary>
		public string mEnumValues;

		/// <summary> GUID of the home-feature </summary>
		public UInt64 HomeFeatureGuid { get; private set; }

		/// <summary> The data type of the property </summary>
		public PropertyDataType DataType { get; private set; }

		/// <summary> the data sub type of the property. Only valid if <see cref="DataType" /> is in list or image format. </summary>
		public PropertyDataSubType DataSubType { get; private set; }

		/// <summary>
		/// Gets the feature's name.
		/// </summary>
		public string FeatureName { get; private set; }

		/// <summary>
		/// Gets the property's name.
		/// </summary>
		public string TraitName { get; private set; }

		/// <summary>
		/// Gets the dictionary of enumeration values.
		/// In case the property is not an enumeration, this member will be NULL.
		/// </summary>
		public Dictionary<string, int> EnumValues { get; private set; }

		/// <summary>
		/// Gets the reference to the enumeration definition.
		/// In case the property is not an enumeration, this member will be NULL.
		/// </summary>
		public EnumTraitValueDefinition EnumDefinition { get; private set; }

		/// <summary>
		/// Gets the trait override instance.
		/// </summary>
		public TraitOverride TraitReference { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="FeatureInfo"/> class.
		/// </summary>
		/// <param name="aField"> The field to analyze. </param>
		public FeatureInfo(FieldDescriptor aField)
		{
			TraitManager lTraits = TraitManager.Instance;
			mTemplatesWithFeature = new HashSet<UInt64>();
			// Zero means no matching home feature has been found yet. The first match replaces it,
			// and a second distinct home feature whose trait also matches ends in FatalExit.
			HomeFeatureGuid       = 0;
			FeatureName           = aField.FeatureName;
			TraitName             = aField.FieldName;

			//
			// Scan all templates for the feature
			// we will find home-features multiple times, so we keep a list of
			// home-feature IDs that we already added.
			//

			var lDoneFeatureIds = new HashSet<UInt64>();
			// Every template is visited, so the cost is templates times their features. The result
			// reflects the repository content at construction time.
			foreach (ModelTemplate lTemplate in ModelRepository.Instance.GetModels<ModelTemplate>())
			{
				foreach (FeatureOverride lFeature in lTemplate.Features)
				{
					FeatureBlueprint lHomeFeature = lTraits.GetHomeFeature(lFeature);
					// A home feature seen before skips the name and property checks. If it is the
					// matched one, the template is still recorded, because several templates can
					// share one home feature.
					if (lDoneFeatureIds.Contains(lHomeFeature.Id))
					{
						// already added, check if we need to add this template to the list, too
						if (HomeFeatureGuid == lHomeFeature.Id)
							mTemplatesWithFeature.Add(lTemplate.Id);
						continue;
					}
					// Marked as done before the name test, so home features that don't match are
					// also skipped quickly on later templates.
					lDoneFeatureIds.Add(lHomeFeature.Id);

					// String equality, so the feature name must match with the same case.
					if (lHomeFeature.TechnicalName != aField.FeatureName)
						continue;

					// check for trait name
					bool lFound = false;
					foreach (TraitOverride lTrait in lFeature.Traits)
					{
						if (lTrait.TechnicalName == aField.FieldName)
						{
							mTemplatesWithFeature.Add(lTemplate.Id);
							if (HomeFeatureGuid == 0)
							{
								// the first template with this feature sets the home feature
								HomeFeatureGuid = lHomeFeature.Id;
								// Only the first matching trait decides DataType, DataSubType and
								// the enum data.
								DetectDataType(lTrait);
							}
							else
							{
								// home-feature already set, so we have multiple home-features with the same name?
								ApplicationManifest.Instance.FatalExit("Field '{0}' belongs to more than one home-features!", aField.ToString());
							}

							lFound = true;
							TraitReference = lTrait;
							break;
						}
					}

					// Reached on the first visit of a home feature whose name matches but whose
					// overrides in this template lack the property. Parsing stops here rather than
					// looking further.
					if (!lFound)
					{
						throw new ParseException(aField.EntryToken, "{{Feature.UnknownProperty}}The property '{1}' does not exist in feature '{0}'.",
							aField.FeatureName, aField.FieldName);
					}
				}
			}

			// feature found?
			if (mTemplatesWithFeature.Count == 0)
			{
				// The set stays empty when no template carries the named feature with the
				// property, for example when the feature name is misspelled.
				throw new ParseException(
					aField.EntryToken,
					"{{Feature.UnknownFeature}}The supplied feature name '{0}' is unknown or not used in any template.",
					aField.FeatureName);
			}

		}

		//-------------------------------------------------------------------------------------------------
		private void DetectDataType(TraitOverride aTrait)
		{
			// detect the column data type ('normal' properties, i.e. no column yet).
			ModelTypeRegistry.TypeInfo lType = ModelTypeRegistry.DetectTraitDataType(aTrait);
			// Types other than Enum return right after this, leaving EnumValues, EnumDefinition
			// and mEnumValues null.
			DataType = lType.DataType;
			DataSubType = lType.DataSubType;

			if (DataType != PropertyDataType.Enum)
				return;

			TraitManager lTraits = TraitManager.Instance;
			EnumTraitValueDefinition lDefinition = null;
			// The enum definition is read from the trait's resolved "Definition" meta data.
			// Failure throws a plain Exception rather than a ParseException.
			if (!lTraits.TryToGetResolvedUserMetaData(aTrait, "Definition", TraitOverrideMetaData.MetaDataTypes.EnumValueDefinition, ref lDefinition))
				throw new Exception("Failed to retrieve Enum values");

			EnumDefinition = lDefinition;
			// Lookups by value name ignore case. A later entry with the same name in any case
			// overwrites the earlier value.
			EnumValues = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);

			var lBuf = new StringBuilder();
			int lCount = 0;
			foreach (EnumTraitValueEntry lValue in EnumDefinition.Entries)
			{
				EnumValues[lValue.TechnicalName] = lValue.Value;

				// The display text lists the first 30 entries as "  name = value" lines and
				// appends one "  ..." on the 31st entry. So 31 entries give 30 lines plus "  ...",
				// while exactly 30 give no marker.
				if (lCount < 30)
					lBuf.AppendFormat("  {0} = {1}\r\n",
						lValue.TechnicalName, lValue.Value);
				if (lCount == 30)
					lBuf.Append("  ...");
				lCount++;
			}

			mEnumValues = lBuf.ToString();
		}

		//-------------------------------------------------------------------------------------------------
		/// <summary>
		/// Returns the string representation of the enumeration values (if it is an enumeration).
		/// For other properties an empty string is returned.
		/// </summary>
		public string GetEnumList()
		{
			// Non-enum properties never set mEnumValues, so the null becomes an empty string.
			return mEnumValues ?? string.Empty;
		}

		//-------------------------------------------------------------------------------------------------
		/// <summary>
		/// Returns whether the property is defined for the given template.
		/// </summary>
		/// <param name="aTemplateGuid"> The guid of the template. </param>
		/// <returns> True if yes, otherwise false. </returns>
		public bool IsInTemplate(UInt64 aTemplateGuid)
		{
			// Template ids that the constructor did not record return false.
			return mTemplatesWithFeature.Contains(aTemplateGuid);
		}

	}

}
