/*
 * Describes the model types the API can read and write. A ModelTypeDescriptor lists the public
 * properties of a model class, keyed by lower-case name, each as a ModelPropertyInfo with its
 * data type, accessors and rules; diagram items add PosX, PosY, Width, Height, ZIndex, MarkupText,
 * BBMarkupText and FillColor, variables VariableValueAsBool and VariableValueAsNumber, and script
 * holders add Expression, each written through the matching CustomModelSetter; a shape's pivot
 * goes through DisplayNamePositionHelper and its AutoPivot through AutoDisplayNamePositionSetter.
 * The static
 * ModelTypeRegistry builds descriptors once per class and turns column names ("Name" or
 * "Feature.Property") into typed FieldDescriptors, then reads and writes model values through
 * them: base properties through the accessors, template properties through the TraitManager,
 * query-backed ones by running their query with the object as self.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Elravo.Api.Parsing;
using Elravo.Api.Parsing.Tokens;
using Elravo.ModelFramework;
using Elravo.ModelFramework.Localization;
using Elravo.ModelFramework.Scripting;
using Elravo.ModelFramework.Types;
using Elravo.Models.General.ModelCustomization;
using Elravo.Models.General.ModelCustomization.Tools;
using Elravo.Models.Scripting;
using Elravo.Models.Worlds;
using Elravo.Utils.StaticUtils;
using Elravo.Wpf.Framework.Controls;

namespace Elravo.Api
{
	/// <summary>
	/// One property of a model class.
	/// </summary>
	public class ModelPropertyInfo
	{
		public string Name { get; set; }
		public PropertyDataType DataType { get; set; }
		public PropertyDataSubType DataSubType { get; set; }
		public bool AlwaysReadonly { get; set; }
		public bool Calculated { get; set; }
		public Dictionary<string, int> EnumValues { get; set; }
		public ReflectUtils.ValueGetter GetValue { get; set; }
		public ReflectUtils.ValueSetter SetValue { get; set; }

		/// <summary>
		/// A slot takes any other object the API supports that is of the property's model class.
		/// </summary>
		public bool IsValidSlotObject(BusinessModel aModel, BusinessModel aValue)
		{
			return aValue != null && aValue != aModel && ModelTypeRegistry.GetDescriptor(aValue.GetType()) != null
				&& GetReferencedType(aModel.GetType().GetProperty(Name)).IsInstanceOfType(aValue);
		}

		/// <summary>
		/// The model class a reference property holds (for a list, each element); BaseModel where
		/// the property names none.
		/// </summary>
		private static Type GetReferencedType(PropertyInfo aProperty)
		{
			Type type = aProperty == null ? typeof(BaseModel) : aProperty.PropertyType;
			while (type.IsGenericType && (typeof(ICustodianObservableList).IsAssignableFrom(type) || typeof(IModelReference).IsAssignableFrom(type)))
			{
				type = type.GetGenericArguments()[0];
			}
			return typeof(BaseModel).IsAssignableFrom(type) ? type : typeof(BaseModel);
		}

		/// <summary>
		/// A strip takes the objects a slot takes, each once.
		/// </summary>
		public bool IsValidStripObject(BusinessModel aModel, BusinessModel aValue)
		{
			return IsValidSlotObject(aModel, aValue) && !ModelTypeRegistry.ContainsModel(GetValue(aModel) as IList, aValue);
		}
	}

	/// <summary>
	/// The properties and capabilities of one model class.
	/// </summary>
	public class ModelTypeDescriptor
	{
		public Type DotNetType { get; set; }
		public string TypeName { get; set; }
		public ObjectType ObjectType { get; set; }
		public Dictionary<string, ModelPropertyInfo> Properties { get; private set; }
		public bool IsCustomizeable { get; set; }
		public bool IsConnectable { get; set; }
		public bool CanHaveAttachments { get; set; }
		public bool HasTechnicalName { get; set; }
		public bool HasPreviewImage { get; set; }
		public bool IsDisplayNameCalculated { get; set; }
		public bool HasDisplayName { get; set; }
		public bool CanHaveChildren { get; set; }
		public bool IsFolder { get; set; }
		public bool IsUserFolder { get; set; }
		public bool IsSystemFolder { get; set; }
		public bool HasExpressionProperty { get; set; }

		public ModelTypeDescriptor()
		{
			Properties = new Dictionary<string, ModelPropertyInfo>();
		}
	}

	public static class ModelTypeRegistry
	{
		public class TypeInfo
		{
			public PropertyDataType DataType { get; set; }
			public PropertyDataSubType DataSubType { get; set; }
		}

		private static readonly Dictionary<Type, ModelTypeDescriptor> sDescriptors = new Dictionary<Type, ModelTypeDescriptor>();
		private static readonly ModelTypeDescriptor sInvalidDescriptor = new ModelTypeDescriptor { TypeName = "Invalid", ObjectType = ObjectType.None };

		/// <summary>
		/// Object kinds by class name; other business models are object definitions.
		/// </summary>
		private static readonly Dictionary<string, ObjectType> sObjectTypes = new Dictionary<string, ObjectType>
		{
			{ "Project", ObjectType.Project }, { "FlowFragment", ObjectType.Flow }, { "Dialog", ObjectType.Dialogue },
			{ "DialogFragment", ObjectType.DialogueFragment }, { "Location", ObjectType.Location },
			{ "LocationText", ObjectType.LocationText }, { "Namespace", ObjectType.Namespace }, { "Asset", ObjectType.Asset },
		};

		/// <summary>
		/// The descriptor of a class the API supports (a business model), else null.
		/// </summary>
		public static ModelTypeDescriptor GetDescriptor(Type aType)
		{
			return typeof(BusinessModel).IsAssignableFrom(aType) ? GetOrCreateDescriptor(aType) : null;
		}

		public static ModelTypeDescriptor GetOrCreateDescriptor(Type aType)
		{
			lock (sDescriptors)
			{
				ModelTypeDescriptor descriptor;
				if (!sDescriptors.TryGetValue(aType, out descriptor))
				{
					descriptor = CreateDescriptor(aType);
					sDescriptors[aType] = descriptor;
				}
				return descriptor;
			}
		}

		public static ModelTypeDescriptor GetInvalidModelReferenceDescriptor()
		{
			return sInvalidDescriptor;
		}

		private static ModelTypeDescriptor CreateDescriptor(Type aType)
		{
			ObjectType objectType;
			var descriptor = new ModelTypeDescriptor
			{
				DotNetType = aType,
				TypeName = aType.Name,
				ObjectType = sObjectTypes.TryGetValue(aType.Name, out objectType) ? objectType
					: typeof(BusinessModel).IsAssignableFrom(aType) ? ObjectType.ObjectDefinition : ObjectType.NoModel,
				IsCustomizeable = typeof(IModelWithFeatureStorage).IsAssignableFrom(aType),
				IsConnectable = typeof(ConnectableModel).IsAssignableFrom(aType),
				CanHaveAttachments = typeof(ICAttachments).IsAssignableFrom(aType),
				HasTechnicalName = typeof(IModelWithOptTechnicalName).IsAssignableFrom(aType),
				HasExpressionProperty = typeof(IModelWithExpression).IsAssignableFrom(aType),
				CanHaveChildren = typeof(HierarchicalModel).IsAssignableFrom(aType),
			};
			foreach (PropertyInfo property in aType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
			{
				TypeInfo type = DetectType(property.PropertyType);
				if (type == null || property.GetIndexParameters().Length > 0)
				{
					continue;
				}
				var info = new ModelPropertyInfo
				{
					Name = property.Name,
					DataType = type.DataType,
					DataSubType = type.DataSubType,
					AlwaysReadonly = property.SetMethod == null || !property.SetMethod.IsPublic,
					GetValue = o => property.GetValue(o),
					SetValue = (o, v) => property.SetValue(o, v),
				};
				if (property.PropertyType.IsEnum)
				{
					info.EnumValues = Enum.GetNames(property.PropertyType).ToDictionary(n => n, n => Convert.ToInt32(Enum.Parse(property.PropertyType, n)));
				}
				descriptor.Properties[property.Name.ToLowerInvariant()] = info;
			}
			if (typeof(IDiagramItem).IsAssignableFrom(aType))
			{
				AddProperty(descriptor, "PosX", o => ((IDiagramItem)o).Position.X, CustomModelSetter.SetPosX);
				AddProperty(descriptor, "PosY", o => ((IDiagramItem)o).Position.Y, CustomModelSetter.SetPosY);
				AddProperty(descriptor, "Width", o => ((IDiagramItem)o).Size.Width, CustomModelSetter.SetWidth);
				AddProperty(descriptor, "Height", o => ((IDiagramItem)o).Size.Height, CustomModelSetter.SetHeight);
				AddProperty(descriptor, "ZIndex", o => ((IDiagramItem)o).ZIndex, CustomModelSetter.SetZIndex);
				AddProperty(descriptor, "MarkupText", o => ((IDiagramItem)o).Text, CustomModelSetter.SetMarkupText, PropertyDataType.Text);
				AddProperty(descriptor, "BBMarkupText", o => ((IDiagramItem)o).Text, CustomModelSetter.SetBBMarkupText, PropertyDataType.Text);
				if (typeof(ICBackgroundColor).IsAssignableFrom(aType))
				{
					AddProperty(descriptor, "FillColor", o => ((ICBackgroundColor)o).BackgroundColor, CustomModelSetter.SetFillColor, PropertyDataType.Color);
				}
			}
			if (descriptor.HasExpressionProperty)
			{
				AddProperty(descriptor, "Expression", o => ((IModelWithExpression)o).Expression, CustomModelSetter.SetExpression);
				descriptor.Properties["expression"].DataType = PropertyDataType.Text;
				descriptor.Properties["expression"].DataSubType = PropertyDataSubType.Expresso;
			}
			if (typeof(Variable).IsAssignableFrom(aType))
			{
				AddProperty(descriptor, "VariableValueAsBool", o => ((Variable)o).DefaultValue, CustomModelSetter.SetVariableValueAsBool, PropertyDataType.Boolean);
				AddProperty(descriptor, "VariableValueAsNumber", o => ((Variable)o).DefaultValue, CustomModelSetter.SetVariableValueAsNumber);
			}
			if (typeof(ICShape).IsAssignableFrom(aType))
			{
				foreach (string name in new[] { "pivotx", "pivoty" })
				{
					var helper = new DisplayNamePositionHelper(descriptor.Properties[name]);
					descriptor.Properties[name].GetValue = helper.Getter;
					descriptor.Properties[name].SetValue = helper.Setter;
				}
				descriptor.Properties["autopivot"].SetValue = new AutoDisplayNamePositionSetter(descriptor.Properties["autopivot"].SetValue).Setter;
			}
			descriptor.HasDisplayName = descriptor.Properties.ContainsKey("displayname");
			descriptor.HasPreviewImage = descriptor.Properties.ContainsKey("previewimageasset");
			return descriptor;
		}

		private static void AddProperty(ModelTypeDescriptor aDescriptor, string aName, ReflectUtils.ValueGetter aGetter, ReflectUtils.ValueSetter aSetter,
			PropertyDataType aDataType = PropertyDataType.FloatingPoint)
		{
			aDescriptor.Properties[aName.ToLowerInvariant()] = new ModelPropertyInfo
			{
				Name = aName, DataType = aDataType, GetValue = aGetter, SetValue = aSetter
			};
		}

		/// <summary>
		/// The data type of a .NET type, or null for a type the API does not show.
		/// </summary>
		private static TypeInfo DetectType(Type aType)
		{
			Type type = Nullable.GetUnderlyingType(aType) ?? aType;
			PropertyDataType dataType = PropertyDataType.None;
			PropertyDataSubType subType = PropertyDataSubType.None;
			if (type == typeof(string) || type == typeof(ElravoMultiLanguageText))
				dataType = PropertyDataType.Text;
			else if (type == typeof(ScriptTraitExpression))
			{
				dataType = PropertyDataType.Text;
				subType = PropertyDataSubType.Expresso;
			}
			else if (type == typeof(bool))
				dataType = PropertyDataType.Boolean;
			else if (type.IsEnum)
				dataType = PropertyDataType.Enum;
			// 64-bit whole numbers (ids) are read unchanged: an Integer value is narrowed to int.
			else if (type == typeof(float) || type == typeof(double) || type == typeof(decimal) || type == typeof(long) || type == typeof(ulong))
				dataType = PropertyDataType.FloatingPoint;
			else if (type.IsPrimitive && type != typeof(char) && type != typeof(IntPtr) && type != typeof(UIntPtr))
				dataType = PropertyDataType.Integer;
			else if (type == typeof(DateTime))
				dataType = PropertyDataType.DateTime;
			else if (type == typeof(Color))
				dataType = PropertyDataType.Color;
			else if (typeof(BaseModel).IsAssignableFrom(type) || typeof(IModelReference).IsAssignableFrom(type) || typeof(ModelDependency).IsAssignableFrom(type))
				dataType = PropertyDataType.Reference;
			else if (typeof(ICustodianObservableList).IsAssignableFrom(type))
			{
				dataType = PropertyDataType.ObjectList;
				Type element = type.GetGenericArguments().FirstOrDefault() ?? typeof(object);
				subType = typeof(ModelDependency).IsAssignableFrom(element) ? PropertyDataSubType.Attachment
					: typeof(BaseModel).IsAssignableFrom(element) ? PropertyDataSubType.Asset : PropertyDataSubType.Object;
			}
			else if (type == typeof(QueryReferenceStripTraitValue))
			{
				dataType = PropertyDataType.ObjectList;
				subType = PropertyDataSubType.Query;
			}
			else if (type == typeof(ReferenceStripTraitValueModelDependencyCollection))
			{
				dataType = PropertyDataType.ObjectList;
				subType = PropertyDataSubType.Attachment;
			}
			return dataType == PropertyDataType.None ? null : new TypeInfo { DataType = dataType, DataSubType = subType };
		}

		/// <summary>
		/// The data type of a template property, from its origin value; a whole number with an enum
		/// definition is an enum.
		/// </summary>
		public static TypeInfo DetectTraitDataType(TraitOverride aTrait)
		{
			object value = TraitManager.Instance.GetOriginTraitValue(aTrait);
			TypeInfo type = (value == null ? null : DetectType(value.GetType())) ?? new TypeInfo { DataType = PropertyDataType.Text };
			EnumTraitValueDefinition definition = null;
			if (type.DataType == PropertyDataType.Integer &&
				TraitManager.Instance.TryToGetResolvedUserMetaData(aTrait, "Definition", TraitOverrideMetaData.MetaDataTypes.EnumValueDefinition, ref definition))
			{
				type.DataType = PropertyDataType.Enum;
			}
			return type;
		}

		/// <summary>
		/// Parses a column name into a field descriptor with its data type; an unknown name throws a
		/// ParseException.
		/// </summary>
		public static FieldDescriptor CreateFieldDescriptor(string aName, ModelTypeDescriptor aTypeDescriptor)
		{
			TokenList tokens = Tokenizer.Tokenize(aName);
			FieldDescriptor field;
			int next = ParsingHelper.ParseFieldName(tokens, 0, out field);
			ParsingHelper.EnsureEndOfList(tokens, next);
			SetupColumnType(field, aTypeDescriptor);
			return field;
		}

		/// <summary>
		/// Sets the data type of a field: a template property's from its feature, a base property's
		/// from the given type or, without one, from the first model type that has it.
		/// </summary>
		public static void SetupColumnType(FieldDescriptor aField, ModelTypeDescriptor aTypeDescriptor)
		{
			if (aField.IsCustomProperty)
			{
				aField.FeatureInfo = new FeatureInfo(aField);
				return;
			}
			ModelPropertyInfo info = FindPropertyInfo(aTypeDescriptor, aField.FieldName);
			if (info == null)
			{
				throw new ParseException(aField.EntryToken, "{{UnknownProperty}}The property '{0}' is unknown.", aField.FieldName);
			}
			aField.DataType = info.DataType;
			aField.DataSubType = info.DataSubType;
		}

		private static ModelPropertyInfo FindPropertyInfo(ModelTypeDescriptor aTypeDescriptor, string aName)
		{
			string key = aName.ToLowerInvariant();
			IEnumerable<ModelTypeDescriptor> descriptors = aTypeDescriptor != null ? new[] { aTypeDescriptor }
				: ModelRepository.Instance.GetModels<BusinessModel>().Select(m => m.GetType()).Distinct().Select(GetOrCreateDescriptor);
			foreach (ModelTypeDescriptor descriptor in descriptors)
			{
				ModelPropertyInfo info;
				if (descriptor.Properties.TryGetValue(key, out info))
				{
					return info;
				}
			}
			return null;
		}

		/// <summary>
		/// The property of the model's template that the field names, or null.
		/// </summary>
		public static TraitOverride FindTrait(BaseModel aModel, FieldDescriptor aField)
		{
			var model = aModel as IModelWithFeatureStorage;
			ModelTemplate template = model == null ? null : model.FeatureStorage.OriginTemplate.Model;
			if (template == null)
			{
				return null;
			}
			return template.Features
				.Where(f => TraitManager.Instance.GetHomeFeature(f).TechnicalName == aField.FeatureName)
				.SelectMany(f => f.Traits)
				.FirstOrDefault(t => t.TechnicalName == aField.FieldName);
		}

		public static bool HasProperty(BaseModel aModel, FieldDescriptor aField)
		{
			if (aField.IsCustomProperty)
			{
				return FindTrait(aModel, aField) != null;
			}
			return GetOrCreateDescriptor(aModel.GetType()).Properties.ContainsKey(aField.FieldName.ToLowerInvariant());
		}

		/// <summary>
		/// The value the model holds for the field, as the host stores it; null where the model
		/// lacks the property.
		/// </summary>
		public static object GetModelValue(BaseModel aModel, FieldDescriptor aField)
		{
			if (aField.IsCustomProperty)
			{
				TraitOverride trait = FindTrait(aModel, aField);
				if (trait == null)
				{
					return null;
				}
				object value = TraitManager.Instance.GetTraitDataValue((IModelWithFeatureStorage)aModel, trait);
				var query = value as QueryReferenceStripTraitValue;
				if (query != null)
				{
					string text = TraitManager.Instance.GetResolvedMetaData<object>(trait, "Value", TraitOverrideMetaData.MetaDataTypes.Value) as string;
					return new Query(text).ExecuteReader(ApiHelper.WrapModel(aModel)).Rows.Select(r => r.UnwrapModel()).ToList();
				}
				return value;
			}
			ModelPropertyInfo info;
			if (!GetOrCreateDescriptor(aModel.GetType()).Properties.TryGetValue(aField.FieldName.ToLowerInvariant(), out info))
			{
				return null;
			}
			return info.GetValue(aModel);
		}

		/// <summary>
		/// Writes a value given in API form (proxies, WPF colours, strings, numbers) into the model.
		/// Read-only, calculated and query-backed properties refuse with AccessDenied, a value that
		/// does not convert with CouldNotConvertValue.
		/// </summary>
		public static void SetModelValue(BaseModel aModel, FieldDescriptor aField, object aValue)
		{
			if (aField.IsCustomProperty)
			{
				TraitOverride trait = FindTrait(aModel, aField);
				if (trait == null)
				{
					throw new ElravoApiException(ErrorCode.AttributeDoesntExist, aField.ToString());
				}
				if (aField.DataSubType == PropertyDataSubType.Query || aField.DataSubType == PropertyDataSubType.Calculated)
				{
					throw new ElravoApiException(ErrorCode.AccessDenied);
				}
				object current = TraitManager.Instance.GetOriginTraitValue(trait);
				TraitManager.Instance.SetTraitDataValue((IModelWithFeatureStorage)aModel, trait, ConvertValue(aValue, current == null ? typeof(string) : current.GetType()));
				return;
			}
			ModelPropertyInfo info;
			if (!GetOrCreateDescriptor(aModel.GetType()).Properties.TryGetValue(aField.FieldName.ToLowerInvariant(), out info))
			{
				throw new ElravoApiException(ErrorCode.AttributeDoesntExist, aField.FieldName);
			}
			if (info.AlwaysReadonly || info.Calculated)
			{
				throw new ElravoApiException(ErrorCode.AccessDenied, aField.FieldName + " is read-only");
			}
			PropertyInfo property = aModel.GetType().GetProperty(info.Name);
			Type type = info.DataSubType == PropertyDataSubType.Expresso ? null
				: property != null ? property.PropertyType : info.DataType == PropertyDataType.Color ? typeof(Color) : null;
			info.SetValue(aModel, type == null ? aValue : ConvertValue(aValue, type));
		}

		private static object ConvertValue(object aValue, Type aType)
		{
			Type type = Nullable.GetUnderlyingType(aType) ?? aType;
			var proxy = aValue as ObjectProxy;
			try
			{
				if (aValue == null || type.IsInstanceOfType(aValue))
					return aValue;
				if (proxy != null && typeof(BaseModel).IsAssignableFrom(type))
					return proxy.UnwrapModel();
				if (aValue is System.Windows.Media.Color && type == typeof(Color))
					return new Color((System.Windows.Media.Color)aValue);
				if (type == typeof(ElravoMultiLanguageText))
					return new ElravoMultiLanguageText(aValue.ToString());
				if (type.IsEnum)
					return aValue is string ? Enum.Parse(type, (string)aValue, true) : Enum.ToObject(type, aValue);
				return Convert.ChangeType(aValue, type, System.Globalization.CultureInfo.InvariantCulture);
			}
			catch (Exception ex)
			{
				throw new ElravoApiException(ErrorCode.CouldNotConvertValue, ex);
			}
		}

		internal static bool ContainsModel(IList aList, BaseModel aModel)
		{
			return aList != null && aList.Cast<object>().Any(o => (o as ModelDependency)?.CurrentModel.Id == aModel.Id
				|| (o as IModelReference)?.Id == aModel.Id || o == aModel);
		}

		public static bool IsValidCmtSlotObject(ModelReference<TraitOverride> aTrait, BusinessModel aValue)
		{
			return aTrait.Model != null && aValue != null && GetDescriptor(aValue.GetType()) != null;
		}

		public static bool IsValidCmtStripObject(ModelReference<TraitOverride> aTrait, FieldDescriptor aField, BusinessModel aValue)
		{
			return IsValidCmtSlotObject(aTrait, aValue);
		}

		/// <summary>
		/// Adds the names of the type's base properties; calculated ones only when asked.
		/// </summary>
		public static void AddBaseFieldsForModel(ModelTypeDescriptor aDescriptor, List<string> aNames, bool aIncludeCalculated)
		{
			aNames.AddRange(aDescriptor.Properties.Values.Where(p => aIncludeCalculated || !p.Calculated).Select(p => p.Name));
		}

		/// <summary>
		/// Adds "Feature.Property" for every property of the model's template.
		/// </summary>
		public static void AddCmtFieldsForModel(IModelWithFeatureStorage aModel, List<string> aNames)
		{
			ModelTemplate template = aModel == null ? null : aModel.FeatureStorage.OriginTemplate.Model;
			if (template == null)
			{
				return;
			}
			foreach (FeatureOverride feature in template.Features)
			{
				string path = TraitManager.Instance.GetHomeFeature(feature).TechnicalName + ".";
				aNames.AddRange(feature.Traits.Select(t => path + t.TechnicalName));
			}
		}

		public static List<string> GetPropertiesForFeature(string aFeatureName)
		{
			FeatureBlueprint feature = ModelRepository.Instance.GetModels<FeatureBlueprint>().FirstOrDefault(f => f.TechnicalName == aFeatureName);
			return feature == null ? new List<string>() : feature.Traits.Select(t => aFeatureName + "." + t.TechnicalName).ToList();
		}

		/// <summary>
		/// The model class whose type name is given (any case), or null.
		/// </summary>
		public static Type GetInternalType(string aTypeName)
		{
			return KnownTypes().FirstOrDefault(t => string.Equals(t.Name, aTypeName, StringComparison.OrdinalIgnoreCase));
		}

		public static string AllTypeNames
		{
			get { return string.Join("\r\n", KnownTypes().Select(t => "  " + t.Name).OrderBy(n => n)); }
		}

		private static IEnumerable<Type> KnownTypes()
		{
			return ModelRepository.Instance.GetModels<BusinessModel>().Select(m => m.GetType()).Distinct();
		}

		public static bool GetEnumValueForName(FieldDescriptor aField, string aName, out int aValue)
		{
			aValue = 0;
			Dictionary<string, int> values = GetEnumValues(aField);
			string key = values == null ? null : values.Keys.FirstOrDefault(k => string.Equals(k, aName, StringComparison.OrdinalIgnoreCase));
			return key != null && values.TryGetValue(key, out aValue);
		}

		public static string GetEnumList(FieldDescriptor aField)
		{
			if (aField.FeatureInfo != null)
			{
				return aField.FeatureInfo.GetEnumList();
			}
			Dictionary<string, int> values = GetEnumValues(aField);
			return values == null ? string.Empty : string.Concat(values.Select(v => string.Format("  {0} = {1}\r\n", v.Key, v.Value)));
		}

		private static Dictionary<string, int> GetEnumValues(FieldDescriptor aField)
		{
			if (aField.FeatureInfo != null)
			{
				return aField.FeatureInfo.EnumValues;
			}
			ModelPropertyInfo info = FindPropertyInfo(null, aField.FieldName);
			return info == null ? null : info.EnumValues;
		}
	}
}
