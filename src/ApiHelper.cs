/*
 * Entry points and small helpers of the API: wrapping models into proxies and back, running model
 * changes so that every failure surfaces as an ElravoApiException, checking that a diagram
 * item's parent is claimed before the item is moved, finding objects and templates by technical
 * name, and mapping comparison operators to filter relations.
 */
using System;
using System.Linq;
using Elravo.Api.Parsing;
using Elravo.ModelFramework;
using Elravo.ModelFramework.Locking;
using Elravo.ModelFramework.Search;
using Elravo.Models.General.ModelCustomization;

namespace Elravo.Api
{
	public static class ApiHelper
	{
		/// <summary>
		/// Gives the proxy of a model, or null for no model.
		/// </summary>
		public static ObjectProxy WrapModel(BaseModel aModel)
		{
			return aModel == null ? null : new ObjectProxy(aModel);
		}

		/// <summary>
		/// Gives the proxy of the object with the id; a proxy of an unknown id is not valid.
		/// </summary>
		public static ObjectProxy WrapModel(ulong aId)
		{
			return new ObjectProxy(aId);
		}

		/// <summary>
		/// Gives the model behind a proxy, or null for no proxy or a deleted object.
		/// </summary>
		public static BaseModel UnwrapModel(this ObjectProxy aProxy)
		{
			return aProxy == null ? null : aProxy.GetModel();
		}

		/// <summary>
		/// Runs a change of the model; any failure other than an ElravoApiException becomes one with
		/// InternalError.
		/// </summary>
		public static void DoWrapped(Action aAction)
		{
			try
			{
				aAction();
			}
			catch (ElravoApiException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new ElravoApiException(ErrorCode.InternalError, ex);
			}
		}

		/// <summary>
		/// Moving or resizing an item changes its parent's diagram, so the parent must be claimed
		/// by this user; otherwise AccessDenied.
		/// </summary>
		public static void EnsureParentClaimed(BaseModel aModel)
		{
			var parent = (aModel as HierarchicalModel)?.Parent;
			if (parent != null && !LockManager.Instance.IsAcquired(parent))
			{
				throw new ElravoApiException(ErrorCode.AccessDenied, "The parent of the object is not claimed.");
			}
		}

		/// <summary>
		/// Looks up objects by technical name; returns the number of hits and the id of the first.
		/// </summary>
		public static int ResolveObjectTechName(string aTechName, out ulong aId)
		{
			var hits = ModelRepository.Instance.GetModelsByTechnicalName(aTechName);
			aId = hits.Count > 0 ? hits[0].Id : 0;
			return hits.Count;
		}

		public static ModelTemplate FindTemplateByTechName(string aTechnicalName)
		{
			return ModelRepository.Instance.GetModels<ModelTemplate>().FirstOrDefault(t => t.TechnicalName == aTechnicalName);
		}

		public static CommonFilterRelation MapOperatorToFilterRelation(OperatorToken aOperator)
		{
			switch (aOperator.Kind)
			{
				case OperatorToken.OperatorKind.Equality:
					return CommonFilterRelation.Equal;
				case OperatorToken.OperatorKind.Inequality:
					return CommonFilterRelation.NotEqual;
				case OperatorToken.OperatorKind.Less:
					return CommonFilterRelation.Less;
				case OperatorToken.OperatorKind.LessOrEqual:
					return CommonFilterRelation.LessOrEqual;
				case OperatorToken.OperatorKind.Greater:
					return CommonFilterRelation.Greater;
				case OperatorToken.OperatorKind.GreaterOrEqual:
					return CommonFilterRelation.GreaterOrEqual;
				default:
					return CommonFilterRelation.None;
			}
		}
	}
}
