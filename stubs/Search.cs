/*
 * Stand-in for the host editor's search engine (not part of Elravo.Api): a Searcher keeps the
 * filters and connections it is given, runs them over the repository's models and hands each
 * match to its result sink.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elravo.ModelFramework.Search
{
	public enum EvaluationCostClass
	{
		Simple,
		Properties,
		Strings,
		LocalJoinCost,
		CrossJoinCost,
	}

	public enum ReductionLikelihood
	{
		High,
		Hopeless,
	}

	public interface ISearcherNode
	{
		void Initialize();
		void Deinitialize();
		bool ValidateParams();
	}

	public interface IResultSink
	{
		/// <summary>
		/// Takes one match; false stops the search.
		/// </summary>
		bool ReportMatch(Searcher aSender, BaseModel aModel);
	}

	public abstract class FilterBase
	{
		protected EvaluationCostClass mCostClass = EvaluationCostClass.Simple;
		protected ReductionLikelihood mReductionLikelihood = ReductionLikelihood.High;

		public string Name { get; set; }

		public virtual EvaluationCostClass CostClass { get { return mCostClass; } }

		public virtual void Initialize()
		{
		}

		public virtual bool ValidateParams()
		{
			return true;
		}

		public abstract bool IsMatch(BaseModel aCandidate);
	}

	/// <summary>
	/// Runs a graph of filters: a null source is the emitter of all models, a null target the
	/// sink. A model reaches a filter when any of its sources passed it, passes the filter when
	/// IsMatch holds, and is reported once when it reaches the sink.
	/// </summary>
	public class Searcher
	{
		private readonly IResultSink mSink;
		private readonly List<FilterBase> mFilters = new List<FilterBase>();
		private readonly List<Tuple<FilterBase, FilterBase>> mConnections = new List<Tuple<FilterBase, FilterBase>>();

		public Searcher(IResultSink aSink)
		{
			mSink = aSink;
		}

		public void AddFilter(FilterBase aFilter)
		{
			mFilters.Add(aFilter);
		}

		public void AddConnection(FilterBase aFrom, FilterBase aTo)
		{
			mConnections.Add(Tuple.Create(aFrom, aTo));
		}

		/// <summary>
		/// Orders the filters so that each comes after its sources; a cycle or a connection to an
		/// unknown filter throws.
		/// </summary>
		public void Compile()
		{
			var ordered = new List<FilterBase>();
			while (ordered.Count < mFilters.Count)
			{
				var ready = mFilters.Where(f => !ordered.Contains(f) && mConnections.Where(c => c.Item2 == f)
					.All(c => c.Item1 == null || ordered.Contains(c.Item1))).ToList();
				if (ready.Count == 0)
				{
					throw new InvalidOperationException("The filter graph has a cycle.");
				}
				ordered.AddRange(ready);
			}
			if (mConnections.Any(c => (c.Item1 != null && !mFilters.Contains(c.Item1)) || (c.Item2 != null && !mFilters.Contains(c.Item2))))
			{
				throw new InvalidOperationException("A connection names a filter that was not added.");
			}
			mFilters.Clear();
			mFilters.AddRange(ordered);
		}

		public void Validate()
		{
			foreach (FilterBase filter in mFilters)
			{
				filter.Initialize();
				if (!filter.ValidateParams())
				{
					throw new InvalidOperationException("Invalid parameters in filter " + filter.Name);
				}
			}
		}

		public void Execute()
		{
			var node = mSink as ISearcherNode;
			node?.Initialize();
			if (node != null && !node.ValidateParams())
			{
				throw new InvalidOperationException("Invalid parameters in the result sink");
			}
			foreach (BaseModel model in ModelRepository.Instance.GetModels<BaseModel>())
			{
				var passed = new HashSet<FilterBase>();
				foreach (FilterBase filter in mFilters)
				{
					if (mConnections.Any(c => c.Item2 == filter && (c.Item1 == null || passed.Contains(c.Item1))) && filter.IsMatch(model))
					{
						passed.Add(filter);
					}
				}
				if (mConnections.Any(c => c.Item2 == null && (c.Item1 == null || passed.Contains(c.Item1))) && !mSink.ReportMatch(this, model))
				{
					break;
				}
			}
			node?.Deinitialize();
		}
	}
}
