/*
 * Estimates how heavy the queries reachable from a set of objects will be, and holds a
 * process-wide cache of query results keyed by query text. EstimateComplexity walks from objects
 * to their origin templates, from templates to features, and from features to query traits. It
 * counts how many objects reach each distinct query, then weighs each query by a guess at how many
 * objects it scans. The cache is static and shared, and its enabled flag also changes the
 * estimate, since a query independent of SELF counts once when caching is on.
 */
using System;
using System.Collections.Generic;

using Elravo.Api.Parsing;
using Elravo.ModelFramework;
using Elravo.ModelFramework.Search;
using Elravo.Models.General.ModelCustomization;
using Elravo.Models.General.ModelCustomization.Tools;
using Elravo.Utils;
using Elravo.Utils.Manifests;
using Elravo.Utils.StaticUtils;

namespace Elravo.Api
{
	public static class QueryTools
	{
		public enum Complexity
		{
			VeryLow = 0,
			Low = 1,
			Normal = 2,
			High = 3,
			VeryHigh = 4,
		}

		/// <summary>
		/// Keyed by the exact query string and guarded by locking the dictionary itself.
		/// </summary>
		private static readonly Dictionary<string, ResultSet> sResultCache = new Dictionary<string, ResultSet>();
		private static bool sResultCacheEnabled;

		/// <summary>
		/// Resolves ids through the repository, drops ids with no BusinessModel, then hands the
		/// list to the other overload.
		/// </summary>
		public static Complexity EstimateComplexity(List<ulong> aObjectIds, bool aUsePolicyFilter = false, HashSet<string> aBlacklistedProperties = null)
		{
			var repo = ModelRepository.Instance;
			var modelList = new List<BusinessModel>(aObjectIds.Count);
			foreach (ulong id in aObjectIds)
			{
				var model = repo.GetModel<BusinessModel>(id);
				if (model != null)
				{
					modelList.Add(model);
				}
			}

			return EstimateComplexity(modelList, aUsePolicyFilter: aUsePolicyFilter, aBlacklistedProperties: aBlacklistedProperties);
		}

		/// <summary>
		/// aUsePolicyFilter drops query traits that are not exportable, and aBlacklistedProperties
		/// drops traits by their "Feature.Trait" name. Objects without feature storage are ignored.
		/// </summary>
		public static Complexity EstimateComplexity(List<BusinessModel> aObjects, bool aUsePolicyFilter = false, HashSet<string> aBlacklistedProperties = null)
		{
			ILogger logger = ApplicationManifest.GetLogger();
			bool debugMode = CommandLineParams.HasSwitch("show.cs");

			logger.Debug("Checking complexity for a list of {0:N0} objects", aObjects.Count);

			ModelRepository repo = ModelRepository.Instance;

			// 1. Find out how many templates are used

			int cObjectsWithTemplate = 0;
			int cObjectsProcessed = 0;

			// Origin template id -> number of objects built from it; id 0 means no template and is
			// skipped.
			var templatesUsed = new Dictionary<ulong, int>();
			foreach (BusinessModel bm in aObjects)
			{
				var m = bm as IModelWithFeatureStorage;
				if (m != null)
				{
					cObjectsProcessed++;
					ulong id = m.FeatureStorage.OriginTemplate.Id;
					if (id != 0)
					{
						int usageCount = 0;
						templatesUsed.TryGetValue(id, out usageCount);
						usageCount++;
						templatesUsed[id] = usageCount;
						cObjectsWithTemplate++;
					}
				}
			}

			if (debugMode)
			{
				logger.Debug("{0:N0} different templates used by {1:N0} objects", templatesUsed.Count, cObjectsWithTemplate);

				foreach (KeyValuePair<ulong, int> pair in templatesUsed)
				{
					ModelTemplate template = repo.GetModel<ModelTemplate>(pair.Key);
					logger.Debug("  {0,6:N0}  {1}", pair.Value, template?.TechnicalName);
				}
			}

			// 2. Find out how many distinct features overall are used

			// features used, ID -> #usages
			var featuresUsed = new Dictionary<ulong, int>();

			// Templates the repository can't return are skipped.
			foreach (KeyValuePair<ulong, int> pair in templatesUsed)
			{
				ModelTemplate template = repo.GetModel<ModelTemplate>(pair.Key);
				if (template == null)
				{
					continue;
				}
				foreach (FeatureOverride fo in template.Features)
				{
					ulong fId = fo.BaseFeature.Id;
					int usageCount = 0;
					featuresUsed.TryGetValue(fId, out usageCount);
					// Adds the template's object count rather than 1, so a feature's count is the
					// number of objects that carry it.
					usageCount += pair.Value;
					featuresUsed[fId] = usageCount;
				}
			}

			if (debugMode)
			{
				logger.Debug("{0:N0} different features used", featuresUsed.Count);

				foreach (KeyValuePair<ulong, int> pair in featuresUsed)
				{
					FeatureBlueprint f = repo.GetModel<FeatureBlueprint>(pair.Key);

					logger.Debug("  {0,6:N0}  {1}", pair.Value, f?.TechnicalName);
				}
			}

			// 3. Find out how many traits/extensions use a query-syntax


			// queries used, string -> #usages
			var queriesUsed = new Dictionary<string, int>();

			TraitManager tm = TraitManager.Instance;

			foreach (KeyValuePair<ulong, int> pair in featuresUsed)
			{
				FeatureBlueprint fb = repo.GetModel<FeatureBlueprint>(pair.Key);
				if (fb == null)
				{
					continue;
				}

				string path = fb.TechnicalName + ".";

				// our overrides for a given feature

				foreach (TraitOverride tr in fb.Traits)
				{
					var tv = TraitManager.Instance.GetOriginTraitValue(tr);

					var query = tv as QueryReferenceStripTraitValue;
					if (query == null)
					{
						continue;
					}
					if (aUsePolicyFilter && !query.IsExportable())
					{
						continue;
					}

					if (aBlacklistedProperties != null)
					{
						string fullName = path + query.TechnicalName;
						if (aBlacklistedProperties.Contains(fullName))
						{
							continue;
						}
					}

					// The query text is the trait's resolved Value metadata. Whitespace is
					// normalized so queries that differ only in spacing share one key and their
					// object counts add up.
					string s = tm.GetResolvedMetaData<object>(tr, "Value", TraitOverrideMetaData.MetaDataTypes.Value) as string;
					if (!String.IsNullOrWhiteSpace(s))
					{
						s = StringUtils.NormalizeWhitespace(s);
						int usageCount = 0;
						queriesUsed.TryGetValue(s, out usageCount);
						usageCount += pair.Value;
						queriesUsed[s] = usageCount;
					}
				}
			}

			if (debugMode)
			{
				logger.Debug("{0:N0} different Queries are used", queriesUsed.Count);

				foreach (KeyValuePair<string, int> pair in queriesUsed)
				{
					logger.Debug("  {0,6:N0}\r\n{1}\r\n", pair.Value, pair.Key);
				}
			}

			// 4. Estimate the overall complexity

			long modelsToCheck = 0;
			// Integer math: 10,000 models give 4,000.
			long totalObjects = (repo.ModelCount * 40L) / 100;  // only estimated 40% of all objects
			foreach (KeyValuePair<string, int> pair in queriesUsed)
			{
				long usageCount = pair.Value;
				int loadFactor = 100;

				// Upper-casing makes the keyword tests case-insensitive; they are plain substring
				// checks on the query text.
				string query = pair.Key.ToUpper();
				bool selfIndependent = query.IndexOf("SELF") < 0;
				bool usesProjectAccess = (query.IndexOf("FROM PROJECT") >= 0);
				bool usesSelfAccess = (query.IndexOf("FROM SELF") >= 0);

				// Load factors are 100 by default, 60 for a query without SELF or FROM PROJECT,
				// and 30 for one with FROM SELF but no FROM PROJECT.
				if (selfIndependent)
				{
					// when using the result cache, even those queries become fast.
					if (ResultCacheEnabled)
					{
						usageCount = 1;
					}
					if (!usesProjectAccess)
					{
						loadFactor = 60;
					}
				}
				else if (!usesProjectAccess)
				{
					loadFactor = usesSelfAccess ? 30 : 60;
				}

				// With 4,000 estimated objects, a FROM SELF query used by 5 objects adds 5 *
				// (4,000 * 30 / 100) = 6,000.
				modelsToCheck += usageCount * ((totalObjects * loadFactor) / 100);

			}

			// Powers of ten set the tiers: above 10,000 Low, 100,000 Normal, 1,000,000 High,
			// 10,000,000 VeryHigh; the 6,000 above alone stays VeryLow.
			Complexity result = Complexity.VeryLow;
			if (modelsToCheck > 10000L)
			{
				result = Complexity.Low;
			}
			if (modelsToCheck > 100000L)
			{
				result = Complexity.Normal;
			}
			if (modelsToCheck > 1000000L)
			{
				result = Complexity.High;
			}
			if (modelsToCheck > 10000000L)
			{
				result = Complexity.VeryHigh;
			}

			logger.Debug("Estimated number of models to check: {0:N0}", modelsToCheck, result);

			return result;
		}

#region Result Set Caching

		public static bool ResultCacheEnabled
		{
			get { return sResultCacheEnabled; }
			// Only re-enabling a cache that is already enabled keeps its entries; every other
			// assignment, including false on a disabled cache, clears it first.
			set
			{
				// disabling result cache resets its contents, too
				if (sResultCacheEnabled && value)
				{
					// do nothing
					return;
				}
				ClearCachedResults();
				sResultCacheEnabled = value;
			}
		}

		/// <summary>
		/// Returns null when caching is off, the query is empty or nothing is stored; callers can't
		/// tell these cases apart.
		/// </summary>
		public static ResultSet GetCachedResult(string aQuery)
		{
			if (!ResultCacheEnabled || string.IsNullOrEmpty(aQuery))
			{
				return null;
			}

			lock (sResultCache)
			{
				ResultSet rs = null;
				sResultCache.TryGetValue(aQuery, out rs);
				return rs;
			}
		}
		/// <summary>
		/// Overwrites any earlier result for the same text; the ResultSet reference is stored, so
		/// later changes to it are visible to cache readers.
		/// </summary>
		public static void SetCachedResult(string aQuery, ResultSet aResult)
		{
			if (!ResultCacheEnabled)
			{
				return;
			}
			lock (sResultCache)
			{
				sResultCache[aQuery] = aResult;
			}
		}
		public static void ClearCachedResults()
		{
			lock (sResultCache)
			{
				sResultCache.Clear();
			}
		}

#endregion

	}
}
