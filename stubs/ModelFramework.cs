/*
 * Stand-in for the host editor's model framework (not part of Elravo.Api): the models, the
 * in-memory model repository, references, dependencies and observable lists, with only the
 * members that Elravo.Api calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Elravo.Models.General.ModelCustomization;

namespace Elravo.ModelFramework
{
	public abstract class BaseModel
	{
		public ulong Id { get; internal set; }
	}

	public abstract class BusinessModel : BaseModel
	{
		public ProjectPartitioning.ProjectPartition ProjectPartition { get; set; }
	}

	/// <summary>
	/// A model in the project tree, with a name, a template and attachments.
	/// </summary>
	public abstract class HierarchicalModel : BusinessModel, IModelWithOptTechnicalName, IModelWithFeatureStorage, ICAttachments
	{
		private HierarchicalModel mParent;

		protected HierarchicalModel()
		{
			Children = new List<HierarchicalModel>();
			FeatureStorage = new FeatureStorage();
			Attachments = new CustodianObservableList<ModelDependency>();
		}

		public HierarchicalModel Parent
		{
			get { return mParent; }
			set
			{
				mParent?.Children.Remove(this);
				mParent = value;
				mParent?.Children.Add(this);
			}
		}

		public List<HierarchicalModel> Children { get; private set; }
		public bool IsSane { get { return ModelRepository.Instance.GetModel(Id) == this; } }
		public string DisplayName { get; set; }
		public string TechnicalName { get; set; }
		public string ExternalId { get; set; }
		public int ShortId { get; set; }
		public Types.Color Color { get; set; }
		public FeatureStorage FeatureStorage { get; private set; }
		public CustodianObservableList<ModelDependency> Attachments { get; private set; }
	}

	public interface IModelWithOptTechnicalName
	{
		string TechnicalName { get; set; }
	}

	public interface ICAttachments
	{
		CustodianObservableList<ModelDependency> Attachments { get; }
	}

	public enum PinType
	{
		Input,
		Output,
	}

	public class Pin : BusinessModel
	{
		public int PinIndex { get; set; }
		public PinType PinType { get; set; }
		public string Text { get; set; }
		public ConnectableModel Owner { get; set; }
	}

	public abstract class ConnectableModel : HierarchicalModel
	{
		protected ConnectableModel()
		{
			InputPins = new CustodianObservableList<Pin>();
			OutputPins = new CustodianObservableList<Pin>();
		}

		public CustodianObservableList<Pin> InputPins { get; private set; }
		public CustodianObservableList<Pin> OutputPins { get; private set; }
	}

	public static class ConnectableModelHelper
	{
		public static bool CanAddPin(ConnectableModel aModel, PinType aType)
		{
			return true;
		}

		public static void AddPin(ConnectableModel aModel, PinType aType)
		{
			var pins = aType == PinType.Input ? aModel.InputPins : aModel.OutputPins;
			pins.Add(ModelRepository.Instance.Add(new Pin { PinType = aType, PinIndex = pins.Count, Owner = aModel }));
		}

		public static bool CanRemovePin(Pin aPin)
		{
			return aPin != null && aPin.Owner != null;
		}

		public static void RemovePin(Pin aPin)
		{
			var pins = aPin.PinType == PinType.Input ? aPin.Owner.InputPins : aPin.Owner.OutputPins;
			pins.Remove(aPin);
			for (int i = 0; i < pins.Count; i++)
			{
				pins[i].PinIndex = i;
			}
			ModelRepository.Instance.Remove(aPin);
		}
	}

	/// <summary>
	/// Holds the project's models in memory and finds them by id, technical name and type.
	/// </summary>
	public class ModelRepository
	{
		private readonly Dictionary<ulong, BaseModel> mModels = new Dictionary<ulong, BaseModel>();
		private ulong mNextId = 0x0100000000000001;

		public static ModelRepository Instance { get; private set; } = new ModelRepository();

		/// <summary>
		/// Starts an empty repository (a new project).
		/// </summary>
		public static void Reset()
		{
			Instance = new ModelRepository();
		}

		public T Add<T>(T aModel) where T : BaseModel
		{
			if (aModel.Id == 0)
			{
				aModel.Id = mNextId++;
			}
			mModels[aModel.Id] = aModel;
			return aModel;
		}

		public void Remove(BaseModel aModel)
		{
			mModels.Remove(aModel.Id);
		}

		public int ModelCount { get { return mModels.Count; } }

		public BaseModel GetModel(ulong aId)
		{
			BaseModel model;
			mModels.TryGetValue(aId, out model);
			return model;
		}

		public T GetModel<T>(ulong aId) where T : BaseModel
		{
			return GetModel(aId) as T;
		}

		public IEnumerable<T> GetModels<T>() where T : BaseModel
		{
			return mModels.Values.OfType<T>().ToList();
		}

		public List<BaseModel> GetModelsByTechnicalName(string aTechnicalName)
		{
			return mModels.Values.Where(m => (m as IModelWithOptTechnicalName)?.TechnicalName == aTechnicalName
				|| (m as ModelTemplate)?.TechnicalName == aTechnicalName).ToList();
		}
	}

	public interface IModelReference
	{
		ulong Id { get; }
		BaseModel BaseModel { get; }
	}

	public class ModelReference<T> : IModelReference where T : BaseModel
	{
		public ModelReference(ulong aId)
		{
			Id = aId;
		}

		public ModelReference(T aModel)
		{
			Id = aModel == null ? 0 : aModel.Id;
		}

		public ulong Id { get; private set; }
		public T Model { get { return ModelRepository.Instance.GetModel<T>(Id); } }
		public BaseModel BaseModel { get { return Model; } }
	}

	/// <summary>
	/// A link from an owner to the model it depends on (an attachment).
	/// </summary>
	public class ModelDependency
	{
		public ModelDependency(BaseModel aOwner, BaseModel aTarget)
		{
			Owner = aOwner;
			CurrentModel = new ModelReference<BaseModel>(aTarget);
		}

		public BaseModel Owner { get; private set; }
		public IModelReference CurrentModel { get; private set; }
	}

	public static class ModelDependencyHelper
	{
		public static ModelDependency CreateGenericModelDependency(BusinessModel aOwner, BusinessModel aTarget)
		{
			return new ModelDependency(aOwner, aTarget);
		}
	}

	public class ElementTypeInfo
	{
		public Type DotNetType { get; set; }
	}

	public interface ICustodianObservableList : IList
	{
		ElementTypeInfo ElementType { get; }
		void RemoveAtAndDispose(int aIndex);
		void ClearAndDispose();
		int FindIndexBase(Predicate<object> aMatch);
	}

	public class CustodianObservableList<T> : List<T>, ICustodianObservableList
	{
		public ElementTypeInfo ElementType { get { return new ElementTypeInfo { DotNetType = typeof(T) }; } }

		public void RemoveAtAndDispose(int aIndex)
		{
			RemoveAt(aIndex);
		}

		public void ClearAndDispose()
		{
			Clear();
		}

		public int FindIndexBase(Predicate<object> aMatch)
		{
			return FindIndex(o => aMatch(o));
		}
	}

	public static class ModelHelper
	{
		public static string GetLocalizedDisplayname(BaseModel aModel)
		{
			return (aModel as HierarchicalModel)?.DisplayName;
		}
	}

	public static class CommonConsts
	{
		public const int sUnlocalizedStringLanguageId = 0;
		public static readonly System.Windows.Size MaximumSize = new System.Windows.Size(4000, 4000);
	}

	/// <summary>
	/// A scope of repository work; nothing to release in the stand-in.
	/// </summary>
	public class RepositoryHandle : IDisposable
	{
		public void Dispose()
		{
		}
	}
}

namespace Elravo.ModelFramework.Utils
{
	public static class ExtensionMethods
	{
		public static string GetLocalizedDisplayname(this BaseModel aModel)
		{
			return ModelHelper.GetLocalizedDisplayname(aModel);
		}

		public static bool HasOptTechnicalName(this BaseModel aModel)
		{
			return !string.IsNullOrEmpty((aModel as IModelWithOptTechnicalName)?.TechnicalName);
		}

		public static string GetResolvedOptTechnicalName(this BaseModel aModel)
		{
			return (aModel as IModelWithOptTechnicalName)?.TechnicalName;
		}

		public static string GetResolvedOptTechnicalName(IModelWithOptTechnicalName aModel)
		{
			return aModel.TechnicalName;
		}

		public static string GetObjectUrl(this BaseModel aModel, bool aWithName)
		{
			string name = aWithName ? (aModel as IModelWithOptTechnicalName)?.TechnicalName : null;
			return string.Format("elravo://object/0x{0:X16}", aModel.Id) + (string.IsNullOrEmpty(name) ? string.Empty : "?name=" + Uri.EscapeDataString(name));
		}
	}
}

namespace Elravo.ModelFramework.ProjectPartitioning
{
	public class ProjectPartition
	{
		public Guid Guid { get; set; }
	}

	public static class ProjPartitionHelper
	{
		public static Guid GetPartitionGuid(ProjectPartition aPartition)
		{
			return aPartition == null ? Guid.Empty : aPartition.Guid;
		}
	}
}

namespace Elravo.ModelFramework.Locking
{
	/// <summary>
	/// Claims of objects in a multi-user project: each claim names the user that holds it.
	/// An object nobody else claims counts as acquired by this user.
	/// </summary>
	public class LockManager
	{
		private readonly Dictionary<ulong, Tuple<string, Guid>> mClaims = new Dictionary<ulong, Tuple<string, Guid>>();

		public static LockManager Instance { get; } = new LockManager();

		public Guid UserGuid { get; set; } = Guid.NewGuid();

		public bool IsAcquired(BusinessModel aModel)
		{
			Tuple<string, Guid> claim;
			return !mClaims.TryGetValue(aModel.Id, out claim) || claim.Item2 == UserGuid;
		}

		/// <summary>Claims the object for the named user; a null name releases it.</summary>
		public void SetClaim(BusinessModel aModel, string aUserName, Guid aUserGuid)
		{
			if (aUserName == null)
				mClaims.Remove(aModel.Id);
			else
				mClaims[aModel.Id] = Tuple.Create(aUserName, aUserGuid);
		}

		/// <summary>The name and guid of the user holding the claim, or null.</summary>
		public Tuple<string, Guid> GetClaim(BusinessModel aModel)
		{
			Tuple<string, Guid> claim;
			return mClaims.TryGetValue(aModel.Id, out claim) ? claim : null;
		}
	}
}
