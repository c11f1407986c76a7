/*
 * Stand-in for the host editor's object templates (not part of Elravo.Api): templates made of
 * features, features made of traits (the template properties), the per-object feature storage
 * that holds trait values, and the trait manager that answers from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elravo.ModelFramework;

namespace Elravo.Models.General.ModelCustomization
{
	public interface IModelWithFeatureStorage
	{
		FeatureStorage FeatureStorage { get; }
	}

	/// <summary>
	/// The template an object was made from and the trait values the object sets itself.
	/// </summary>
	public class FeatureStorage
	{
		public FeatureStorage()
		{
			OriginTemplate = new ModelReference<ModelTemplate>(0);
			Values = new Dictionary<ulong, object>();
		}

		public ModelReference<ModelTemplate> OriginTemplate { get; set; }
		public Dictionary<ulong, object> Values { get; private set; }
	}

	public class ModelTypeInfo
	{
		public Type DotNetType { get; set; }
	}

	public class ModelTemplate : BaseModel
	{
		public ModelTemplate()
		{
			Features = new List<FeatureOverride>();
		}

		public string TechnicalName { get; set; }
		public ModelTypeInfo ModelType { get; set; }
		public List<FeatureOverride> Features { get; private set; }
	}

	public class FeatureBlueprint : BaseModel
	{
		public FeatureBlueprint()
		{
			Traits = new List<TraitOverride>();
		}

		public string TechnicalName { get; set; }
		public List<TraitOverride> Traits { get; private set; }
	}

	/// <summary>
	/// A feature as a template uses it: its blueprint and the traits it carries.
	/// </summary>
	public class FeatureOverride : BaseModel
	{
		public FeatureOverride(FeatureBlueprint aBlueprint)
		{
			BaseFeature = new ModelReference<FeatureBlueprint>(aBlueprint);
			Traits = new List<TraitOverride>(aBlueprint.Traits);
		}

		public ModelReference<FeatureBlueprint> BaseFeature { get; private set; }
		public List<TraitOverride> Traits { get; private set; }
	}

	public class TraitOverride : BaseModel
	{
		public TraitOverride()
		{
			MetaData = new Dictionary<string, object>();
		}

		public string TechnicalName { get; set; }

		/// <summary>
		/// The value an object has until it sets its own.
		/// </summary>
		public object Value { get; set; }

		public Dictionary<string, object> MetaData { get; private set; }
		public ModelReference<TraitOverride> BaseTrait { get { return new ModelReference<TraitOverride>(this); } }
	}

	public static class TraitOverrideMetaData
	{
		public enum MetaDataTypes
		{
			Value,
			EnumValueDefinition,
		}
	}

	public class EnumTraitValueEntry
	{
		public string TechnicalName { get; set; }
		public int Value { get; set; }
	}

	public class EnumTraitValueDefinition
	{
		public EnumTraitValueDefinition()
		{
			Entries = new List<EnumTraitValueEntry>();
		}

		public List<EnumTraitValueEntry> Entries { get; private set; }
	}

	/// <summary>
	/// The value of a trait that lists the objects its query (metadata "Value") finds.
	/// </summary>
	public class QueryReferenceStripTraitValue
	{
		public string TechnicalName { get; set; }
		public bool Exportable { get; set; }

		public bool IsExportable()
		{
			return Exportable;
		}
	}

	public class ReferenceStripTraitValueModelDependencyCollection
	{
		public ReferenceStripTraitValueModelDependencyCollection()
		{
			ModelDependencies = new CustodianObservableList<ModelDependency>();
		}

		public CustodianObservableList<ModelDependency> ModelDependencies { get; private set; }
	}
}

namespace Elravo.Models.General.ModelCustomization.Tools
{
	public class TraitManager
	{
		public static TraitManager Instance { get; } = new TraitManager();

		public FeatureBlueprint GetHomeFeature(FeatureOverride aFeature)
		{
			return aFeature.BaseFeature.Model;
		}

		public bool IsFeatureReady(FeatureOverride aFeature)
		{
			return aFeature.BaseFeature.Model != null;
		}

		public bool IsTraitReady(TraitOverride aTrait)
		{
			return aTrait != null;
		}

		public object GetOriginTraitValue(TraitOverride aTrait)
		{
			return aTrait.Value;
		}

		public T GetResolvedMetaData<T>(TraitOverride aTrait, string aName, TraitOverrideMetaData.MetaDataTypes aType)
		{
			object value;
			return aTrait.MetaData.TryGetValue(aName, out value) && value is T ? (T)value : default(T);
		}

		public bool TryToGetResolvedUserMetaData<T>(TraitOverride aTrait, string aName, TraitOverrideMetaData.MetaDataTypes aType, ref T aValue)
		{
			object value;
			if (!aTrait.MetaData.TryGetValue(aName, out value) || !(value is T))
			{
				return false;
			}
			aValue = (T)value;
			return true;
		}

		/// <summary>
		/// The object's own value of the trait, else the trait's value; a reference strip is never
		/// shared: an object without its own gets an empty one.
		/// </summary>
		public object GetTraitDataValue(IModelWithFeatureStorage aModel, TraitOverride aTrait)
		{
			object value;
			if (aModel.FeatureStorage.Values.TryGetValue(aTrait.Id, out value))
			{
				return value;
			}
			return aTrait.Value is ReferenceStripTraitValueModelDependencyCollection
				? GetOrOverrideTraitDataValue<ReferenceStripTraitValueModelDependencyCollection>(aModel, aTrait.BaseTrait) : aTrait.Value;
		}

		public void SetTraitDataValue(IModelWithFeatureStorage aModel, TraitOverride aTrait, object aValue)
		{
			aModel.FeatureStorage.Values[aTrait.Id] = aValue;
		}

		/// <summary>
		/// The object's own value of the trait, created first when the object has none.
		/// </summary>
		public T GetOrOverrideTraitDataValue<T>(IModelWithFeatureStorage aModel, ModelReference<TraitOverride> aTrait) where T : new()
		{
			object value;
			if (!aModel.FeatureStorage.Values.TryGetValue(aTrait.Id, out value) || !(value is T))
			{
				value = new T();
				aModel.FeatureStorage.Values[aTrait.Id] = value;
			}
			return (T)value;
		}

		public string GetUserTraitValueAsString(IModelWithFeatureStorage aModel, ModelReference<TraitOverride> aTrait)
		{
			object value = aTrait.Model == null ? null : GetTraitDataValue(aModel, aTrait.Model);
			return value == null ? null : value.ToString();
		}

		/// <summary>
		/// Makes the object use another template (none for null); its own trait values go.
		/// </summary>
		public void SwitchModelTemplate(ModelTemplate aTemplate, IModelWithFeatureStorage aModel)
		{
			aModel.FeatureStorage.OriginTemplate = new ModelReference<ModelTemplate>(aTemplate);
			aModel.FeatureStorage.Values.Clear();
		}
	}
}
