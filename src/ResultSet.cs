/*
 * Holds query results as rows of object proxies plus an ordered set of columns, and turns cell
 * values into text for display or CSV. Each column exists twice at the same position: a
 * FieldDescriptor in mInternalColumns for reading values and an ApiFieldDescriptor wrapper in
 * Columns for callers. Each descriptor's Index must equal that position. The search sink fills
 * rows and columns through the internal methods, while CalculateColumns derives columns from the
 * rows' model types and template features.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Media;

using Elravo.Api.Parsing;
using Elravo.Models.General.ModelCustomization;
using Elravo.Utils;
using Elravo.Utils.Data;
using Elravo.Utils.Manifests;
using Elravo.Utils.StaticUtils;
using Elravo.ModelFramework;

namespace Elravo.Api
{
	public class ResultSet
	{
		/// <summary>
		/// Same order as Columns; lookups by index rely on that.
		/// </summary>
		internal readonly ListDictionary<string, FieldDescriptor> mInternalColumns;
		/// <summary>
		/// Enum property info cached by column index, so it has to be cleared whenever indexes
		/// shift.
		/// </summary>
		private readonly Dictionary<int, ObjectPropertyInfo> mProps;

		public List<ObjectProxy> Rows { get; private set; }
		public ListDictionary<string, ApiFieldDescriptor> Columns { get; private set; }

		internal ResultSet()
		{
			mInternalColumns = new ListDictionary<string, FieldDescriptor>();
			mProps = new Dictionary<int, ObjectPropertyInfo>();

			Columns = new ListDictionary<string, ApiFieldDescriptor>();
			Rows = new List<ObjectProxy>();
		}

		/// <summary>
		/// Writes a header of field names, then one line per row; a null cell value is passed to
		/// the CSV formatter as null.
		/// </summary>
		public void DumpToCSV(string aFileName)
		{
			var sb = new StringBuilder();

			int numCols = mInternalColumns.Count;
			var columnValues = new object[numCols];

			for (int i = 0; i < numCols; i++)
			{
				columnValues[i] = Columns[i].FieldName;
			}

			sb.AppendLine(StringUtils.MakeCsvString(columnValues));

			foreach (ObjectProxy row in Rows)
			{
				for (int j = 0; j < numCols; j++)
				{
					columnValues[j] = GetModelString(row, mInternalColumns[j]);
				}
				sb.AppendLine(StringUtils.MakeCsvString(columnValues));
			}

			FileUtils.SaveTextFile(sb.ToString(), aFileName);

		}

		public string GetValue(int aRowIndex, int aColIndex)
		{
			return GetModelString(Rows[aRowIndex], mInternalColumns[aColIndex]);
		}

		/// <summary>
		/// Does nothing once any column exists. Base fields of each row model type come first, then
		/// one "Feature.Trait" column per trait of each feature on the rows' templates; rows of
		/// type None are skipped.
		/// </summary>
		public void CalculateColumns()
		{
			// this calculates columns with entire queryable subtrees, i.e. for Features and References

			if (Columns.Count > 0)
			{
				return;
			}

			var nameChecker = new ListDictionary<string, string>();
			var allColumns = new List<string>();
			var modelTypes = new HashSet<Type>();

			// Each template is expanded once, however many rows use it.
			var templatesUsed = new HashSet<ulong>();
			var featuresUsed = new List<ulong>();

			foreach (ObjectProxy row in Rows)
			{
				if (row.ObjectType == ObjectType.None) // error row
				{
					continue;
				}

				modelTypes.Add(row.UnwrapModel().GetType());

				{
					ulong templateId = row.GetTemplateId();
					if (templateId != 0)
					{
						if (!templatesUsed.Contains(templateId))
						{
							templatesUsed.Add(templateId);

							ModelTemplate template = ModelRepository.Instance.GetModel<ModelTemplate>(templateId);
							{
								foreach (FeatureOverride fo in template.Features)
								{
									// never add the same feature twice!
									var f = fo.BaseFeature.Model as FeatureBlueprint;
									if (!featuresUsed.Contains(f.Id))
									{
										featuresUsed.Add(fo.Id);
		
										string path = f.TechnicalName + ".";
		
										foreach (TraitOverride tr in f.Traits)
										{
											allColumns.Add(path + tr.TechnicalName);
										}
									}
								}
							}
						}
					}
				}
			}

			foreach (Type modelType in modelTypes)
			{
				var nameList = new List<string>();
				ModelTypeDescriptor typeDescriptor = ModelTypeRegistry.GetDescriptor(modelType);
				ModelTypeRegistry.AddBaseFieldsForModel(typeDescriptor, nameList, false);
				for (int j = 0; j < nameList.Count; j++)
				{
					// nameChecker keeps a base field shared by several model types from being
					// added twice.
					if (!nameChecker.Contains(nameList[j]))
					{
						nameChecker.Add(nameList[j], nameList[j]);
						GetOrCreateColumn(nameList[j], typeDescriptor);
					}					
				}
			}

			foreach (string colName in allColumns)
			{
				GetOrCreateColumn(colName);
			}
		}

		internal void Clear()
		{
			mInternalColumns.Clear();
			mProps.Clear();
			Columns.Clear();
			Rows.Clear();
		}

		/// <summary>
		/// Links the row back to this set and clears its read-only flag before storing it.
		/// </summary>
		internal void AddRow(ObjectProxy aRow)
		{
			aRow.SetReadOnly(false);
			aRow.ResultSet = this;
			Rows.Add(aRow);
		}

		/// <summary>
		/// An existing name returns its descriptor unchanged; a new one is appended with Index
		/// equal to Columns.Count, so the fourth column gets Index 3.
		/// </summary>
		internal FieldDescriptor GetOrCreateColumn(string aColumnName, ModelTypeDescriptor aTypeDescriptor = null)
		{
			FieldDescriptor result;
			if (mInternalColumns.TryGetValue(aColumnName, out result))
			{
				// will _not_ overwrite the old field descriptor if there is one already present
				return result;
			}

			result = ModelTypeRegistry.CreateFieldDescriptor(aColumnName, aTypeDescriptor);
			result.Index = Columns.Count;
			
			mInternalColumns.Add(aColumnName, result);
			Columns.Add(aColumnName, new ApiFieldDescriptor(result));

			return result;
		}

		/// <summary>
		/// Unknown names are ignored. After removal each later descriptor is renumbered down by
		/// one, and the enum cache is dropped because its keys were indexes.
		/// </summary>
		internal void RemoveColumn(string aFieldName)
		{
			int idx = mInternalColumns.KeyList.IndexOf(aFieldName);
			if (idx < 0)
			{
				return; 
			}
			mProps.Clear();

			mInternalColumns.RemoveAt(idx);
			Columns.RemoveAt(idx);
			for (int i = idx; i < mInternalColumns.Count; i++)
			{
				mInternalColumns[i].Index = i;
			}
		}

		/// <summary>
		/// Null values stay null. References use the display name, multi-references join technical
		/// names with commas, and the Id field prints as 0x plus 16 hex digits.
		/// </summary>
		private string GetModelString(ObjectProxy aModel, FieldDescriptor aField)
		{
			PropertyDataType propertyType = aField.DataType;

			object value = aModel.GetValue(aField);
			if (value == null)
			{
				return null;
			}

			switch (propertyType)
			{
				case PropertyDataType.ObjectReference:
				{
					var proxy = value as ObjectProxy;
					return proxy != null ? proxy.GetDisplayName() : "";
				}
				case PropertyDataType.Enum:
				{
					var info = GetPropInfo(aModel, aField);
					return info.GetNameOfEnumValue(value);
				}
				case PropertyDataType.RGBA:
				{
					Color color = (Color)value;
					// Alpha comes first: A=255, R=16, G=32, B=48 gives #FF102030.
					return String.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", color.A, color.R, color.G, color.B);
				}
				case PropertyDataType.MultipleObjectReference:
				{
					var proxies = value as IList<ObjectProxy>;
					var sb = new StringBuilder();
					foreach (ObjectProxy proxy in proxies)
					{
						if (sb.Length > 0)
						{
							sb.Append(",");
						}
						sb.Append(proxy.ObjectType != ObjectType.None ? proxy.GetTechnicalName() : "<invalid>");
					}
					return sb.ToString();
				}
				default:
				{
					if (aField.ToString() == "Id")
					{
						return String.Format("0x{0:X16}", value);
					}
					return value.ToString();
				}
			}
		}

		/// <summary>
		/// The info is fetched from whichever row first needs this column and reused for every
		/// other row.
		/// </summary>
		private ObjectPropertyInfo GetPropInfo(ObjectProxy aModel, FieldDescriptor aField)
		{
			ObjectPropertyInfo result;
			if (mProps.TryGetValue(aField.Index, out result))
			{
				return result;
			}

			result = aModel.GetPropertyInfo(aField.ToString());
			mProps[aField.Index] = result;

			return result;
		}
	}
}
