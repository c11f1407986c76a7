/*
 * Collects the models a Searcher reports and builds a ResultSet from them, optionally grouped by
 * one field, sorted by a list of fields and cut to a row limit. Calls come in order: Initialize
 * resets the buckets, ValidateParams fixes the effective limit, ReportMatch fills the ungrouped
 * list or per-value groups, and Deinitialize sorts, groups and copies rows into a fresh ResultSet.
 * ResultSet stays null until Deinitialize, so PreProcessFields, which adds or removes columns on
 * it, has to follow. An optional transformer maps each reported model to zero or more models, and
 * a post filter can reject any of them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using Elravo.Api.Parsing;
using Elravo.ModelFramework;
using Elravo.ModelFramework.Search;
using Elravo.Utils;
using Elravo.Utils.Data;
using Elravo.Utils.Manifests;

namespace Elravo.Api
{
	public class SearchSink : IResultSink, ISearcherNode
	{
		public ResultSet ResultSet { get; private set; }

		public int Limit { get; set; }

		private List<FieldDescriptor> mSortDefinition;

		public FieldDescriptor GroupField { get; set; }
		public List<FieldDescriptor> SortDefinition
		{
			get { return mSortDefinition; }
			set
			{
				// An empty list is stored as null so every other check only has to test for null.
				mSortDefinition = value;
				if (mSortDefinition != null && mSortDefinition.Count == 0)
				{
					mSortDefinition = null;
				}
			}
		}

		private IMatchTransformer mTransformer;

		public IMatchTransformer Transformer
		{
			get { return mTransformer; }
			set { mTransformer = value; }
		}

		public IResultSetPostFilter PostFilter { get; set; }

		/// <summary>
		/// Group value -&gt; rows with that value; rows whose group value is null go to mNullGroup,
		/// and mNoGroup is used when no GroupField is set.
		/// </summary>
		private ListDictionary<object, List<ObjectProxy>> mRowGroups;
		private List<ObjectProxy> mNoGroup;
		private List<ObjectProxy> mNullGroup;

		/// <summary>
		/// Effective limit set by ValidateParams: Limit when positive, otherwise Int32.MaxValue.
		/// </summary>
		private int mLimit;

		public void Initialize()
		{
			mRowGroups = new ListDictionary<object, List<ObjectProxy>>();
			mNoGroup = new List<ObjectProxy>();
			mNullGroup = new List<ObjectProxy>();
			ResultSet = null;

			if (mTransformer != null)
			{
				mTransformer.Initialize();
			}
		}

		public void Deinitialize()
		{
			if (mTransformer != null)
			{
				mTransformer.Deinitialize();
			}
			var sw = new Stopwatch();
			sw.Start();
			if (GroupField != null)
			{
				CreateGroupedResultSet();
			}
			else
			{
				// The ungrouped path applies Limit directly, keeping the first rows after sorting.
				ResultSet = new ResultSet();
				if (mSortDefinition != null)
				{
					mNoGroup = SortRows(mNoGroup, 0);
				}
				int limit = mNoGroup.Count;
				if (Limit > 0 && Limit < limit)
				{
					limit = Limit;
				}
				for (int i = 0; i < limit; i++)
				{
					ResultSet.AddRow(mNoGroup[i]);
				}
			}
			sw.Stop();

			if (CommandLineParams.HasSwitch("searchstats"))
			{
				ApplicationManifest.GetLogger().Info("Time required for result-set grouping/sorting: {0} ms", sw.ElapsedMilliseconds);
			}			
		}

		public bool ValidateParams()
		{
			mLimit = Limit > 0 ? Limit : Int32.MaxValue;
			return true;
		}

		/// <summary>
		/// Returning false asks the searcher to stop. That happens only when ungrouped and unsorted
		/// and the limit is reached, since grouping or sorting needs every match first. A
		/// transformer returning null skips the model but lets the search go on.
		/// </summary>
		public bool ReportMatch(Searcher aSender, BaseModel aModel)
		{
			List<BaseModel> matches = mTransformer != null ? mTransformer.Transform(aModel) : new List<BaseModel> { aModel };
			if (matches == null)
			{
				return true;
			}

			foreach (BaseModel m in matches)
			{
				if (PostFilter != null && !PostFilter.IsValidResultSetModel(m))
				{
					continue;
				}
				var proxy = new ObjectProxy(m);
				if (GroupField != null)
				{
					var val = proxy.GetValue(GroupField);
					if (val == null)
					{
						mNullGroup.Add(proxy);
					}
					else
					{
						List<ObjectProxy> proxies;
						if (!mRowGroups.TryGetValue(val, out proxies))
						{
							proxies = new List<ObjectProxy>();
							mRowGroups[val] = proxies;
						}
						proxies.Add(proxy);
					}
				}
				else
				{
					mNoGroup.Add(proxy);
					if (mSortDefinition == null && mNoGroup.Count >= mLimit)
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// An all-fields custom property expands to every property of its feature, and an
		/// all-fields non-custom one yields nothing. Inverted descriptors remove those columns; the
		/// rest add them.
		/// </summary>
		public void PreProcessFields(List<FieldDescriptor> aFieldList)
		{
			if (aFieldList == null || aFieldList.Count == 0)
			{
				return;
			}

			foreach (FieldDescriptor fd in aFieldList)
			{
				var listToProcess = new List<string>();
				if (fd.AllFields)
				{
					if (fd.IsCustomProperty)
					{
						listToProcess = ModelTypeRegistry.GetPropertiesForFeature(fd.FeatureName);
					}
				}
				else
				{
					listToProcess.Add(fd.ToString());
				}

				if (fd.InvertGroup)
				{
					foreach (string propertyName in listToProcess)
					{
						ResultSet.RemoveColumn(propertyName);
					}
				}
				else
				{
					foreach (string propertyName in listToProcess)
					{
						ResultSet.GetOrCreateColumn(propertyName);
					}
				}
			}
		}

		/// <summary>
		/// Builds each row's key for the field at aSortStartIndex once; values that aren't
		/// IComparable are compared by their ToString text. CompareRows reads mFirstSortIndex
		/// rather than aSortStartIndex, so the two must match when this runs.
		/// </summary>
		private List<ObjectProxy> SortRows(List<ObjectProxy> aInputRows, int aSortStartIndex)
		{
			if (mSortDefinition == null || aSortStartIndex >= mSortDefinition.Count)
			{
				return aInputRows;
			}

			var rowCount = aInputRows.Count;
			var elements = new List<SortElement>(rowCount);

			foreach (ObjectProxy row in aInputRows)
			{
				object val = row.GetValue(mSortDefinition[aSortStartIndex]);
				var compVal = val is IComparable ? val as IComparable : (val == null ? null : val.ToString());
				var se = new SortElement(compVal, row);
				elements.Add(se);
			}

			// List.Sort is not stable, so rows equal on all sort fields may come out in any order.
			elements.Sort(CompareRows);

			var result = new List<ObjectProxy>(elements.Count);
			foreach (SortElement se in elements)
			{
				result.Add(se.Value);
			}
			return result;
		}

		/// <summary>
		/// When the first sort field is the group field, groups are ordered by value and
		/// mFirstSortIndex moves to 1, so rows inside a group sort on the remaining fields.
		/// Ascending puts the null group first and descending puts it last. Otherwise the null
		/// group leads and groups keep the order mRowGroups holds them in.
		/// </summary>
		private void CreateGroupedResultSet()
		{
			// may contain non-grouped elements behind grouped elements because of secondary sort

			var groups = new List<List<ObjectProxy>>();
			mFirstSortIndex = 0;
			if (mSortDefinition != null && GroupField.FieldName == mSortDefinition[0].FieldName)
			{
				SortDirection sd = mSortDefinition[0].SortDirection;
				// pre-sorting when groups are already sorted
				if (GroupField.DataType == PropertyDataType.ObjectReference)
				{
					mRowGroups.Sort(new ObjectProxyComparer());
				}
				else
				{
					mRowGroups.Sort();
				}

				if (sd == SortDirection.Ascending)
				{
					if (mNullGroup.Count > 0)
					{
						groups.Add(mNullGroup);
					}
					for (int i = 0; i < mRowGroups.Count; i++)
					{
						groups.Add(mRowGroups[i]);
					}
				}
				else
				{
					for (int i = mRowGroups.Count - 1; i >= 0; i--)
					{
						groups.Add(mRowGroups[i]);
					}
					if (mNullGroup.Count > 0)
					{
						groups.Add(mNullGroup);
					}
				}
				mFirstSortIndex++;
			}
			else
			{
				// will be sorted using field sorting if available
				if (mNullGroup.Count > 0)
				{
					groups.Add(mNullGroup);
				}
				groups.AddRange(mRowGroups.Values);
			}

			// The limit counts rows across groups: with a limit of 3 and groups of 2 and 5 rows,
			// all of the first group and one row of the second are kept.
			int insertCount = 0;
			ResultSet = new ResultSet();
			foreach (List<ObjectProxy> gList in groups)
			{
				List<ObjectProxy> sortedList = SortRows(gList, mFirstSortIndex);
				foreach (ObjectProxy proxy in sortedList)
				{
					if (insertCount == mLimit)
					{
						return;
					}
					ResultSet.AddRow(proxy);
					++insertCount;
				}
			}
		}

		private class SortElement
		{
			public ObjectProxy Value { get; private set; }
			public IComparable Key { get; private set; }

			public SortElement(IComparable aPrimaryKey, ObjectProxy aRow)
			{
				Value = aRow;
				Key = aPrimaryKey;
			}
		}

		/// <summary>
		/// Orders groups keyed by object references: non-proxies come first, the same Id is equal,
		/// and otherwise display names are compared with a null name treated as empty.
		/// </summary>
		private class ObjectProxyComparer : IComparer<object>
		{
			public int Compare(object aOb1, object aOb2)
			{
				var p1 = aOb1 as ObjectProxy;
				var p2 = aOb2 as ObjectProxy;
				if (p1 == null)
				{
					return p2 == null ? 0 : -1;
				}

				if (p2 == null)
				{
					return 1;
				}

				if (p1.Id == p2.Id)
				{
					return 0;
				}
				return (p1.GetDisplayName() ?? string.Empty).CompareTo(p2.GetDisplayName() ?? string.Empty);
			}
		}

		private int mFirstSortIndex;

		/// <summary>
		/// Rows with the same Id are equal. The precomputed key decides first, and ties fall
		/// through to later sort fields read fresh from each row.
		/// </summary>
		private int CompareRows(SortElement aSe1, SortElement aSe2)
		{
			int startIndex = mFirstSortIndex;

			// pointless to even try sorting because they are equal
			if (aSe1.Value.Id == aSe2.Value.Id)
			{
				return 0;
			}

			IComparable primaryKey1 = aSe1.Key;
			IComparable primaryKey2 = aSe2.Key;

			int directionSign = (SortDefinition[startIndex].SortDirection == SortDirection.Descending) ? -1 : 1;

			int result;
			// On this field a null key sorts before non-null keys when ascending and after them
			// when descending.
			if (primaryKey1 == null)
			{
				if (primaryKey2 == null)
				{
					result = 0;
				}
				else
				{
					return -1 * directionSign;
				}
			}
			else
			{
				if (primaryKey2 == null)
				{
					return directionSign;
				}

				result = primaryKey1.CompareTo(primaryKey2);
			}

			if (result != 0)
			{
				return SortDefinition[startIndex].SortDirection == SortDirection.Descending ? -1 * result : result;
			}

			// key1 == key2, then sort by next member of the sort definition
			startIndex++;
			while (startIndex < SortDefinition.Count)
			{
				// Here a value that isn't IComparable becomes null rather than a string, and a
				// null sorts after non-null values when ascending and before them when descending.
				primaryKey1 = aSe1.Value.GetValue(mSortDefinition[startIndex]) as IComparable;
				primaryKey2 = aSe2.Value.GetValue(mSortDefinition[startIndex]) as IComparable;

				if (primaryKey1 == null)
				{
					if (primaryKey2 == null)
					{
						++startIndex;
						continue;
					}
					return SortDefinition[startIndex].SortDirection == SortDirection.Descending ? -1 : 1;
				}

				if (primaryKey2 == null)
				{
					return SortDefinition[startIndex].SortDirection == SortDirection.Descending ? 1 : -1;
				}

				result = primaryKey1.CompareTo(primaryKey2);
				if (result != 0)
				{
					return SortDefinition[startIndex].SortDirection == SortDirection.Descending ? -1 * result : result;
				}
				++startIndex;
			}

			// equal
			return 0;
		}
	}
}
