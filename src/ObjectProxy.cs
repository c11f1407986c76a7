/*
 * Wraps one project object, identified by its numeric id, and lets callers read and write its
 * properties, pins, children, attachment strips, template, partition, flow geometry, queries and
 * script checks. The proxy keeps only the id, a weak reference to the model and a type descriptor
 * chosen at construction. Almost every operation resolves the model again through TryEnsureModel
 * or EnsureModel, so once the object is deleted those calls throw ModelNotFound. Property access
 * runs from a name or index through FindColumn to a FieldDescriptor, then through GetValue or
 * SetValue, which delegate to the type registry and convert values into API types such as strings,
 * WPF colours and further proxies. Writes first check IsReadOnly, which depends on the edit lock
 * of the model, and list edits also refuse query-backed properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Elravo.Api.Parsing;
using Elravo.ModelFramework;
using Elravo.ModelFramework.Localization;
using Elravo.ModelFramework.Locking;
using Elravo.ModelFramework.ProjectPartitioning;
using Elravo.ModelFramework.Scripting;
using Elravo.ModelFramework.Utils;
using Elravo.Models.General;
using Elravo.Models.General.ModelCustomization;
using Elravo.Models.General.ModelCustomization.Tools;
using Elravo.Models.Journeys;
using Elravo.Models.Notes.Tools;
using Elravo.Models.Scripting;
using Elravo.Models.Tools;
using Elravo.Models.Worlds;
using Elravo.Models.Worlds.Tools;
using Elravo.Utils.Data;
using Elravo.Utils.Exceptions;
using Elravo.Wpf.Framework.Controls;
using System.Windows.Media;
using ExtensionMethods = Elravo.ModelFramework.Utils.ExtensionMethods;
using Elravo.Utils;
using Elravo.Editor.Scripting;
using System.Windows;

namespace Elravo.Api
{
	/// <summary>
	/// Represents a Elravo:Draft object (a flow object or an entity)
	/// </summary>
	public class ObjectProxy : IEquatable<ObjectProxy>
	{
		#region Fields

		/// <summary>
		/// Caches the column information for currently refered type
		/// </summary>
		private ListDictionary<string, FieldDescriptor> mColumnInfos;

		/// <summary>
		/// Caches the found model references
		/// </summary>
		private WeakReference mModelRef;

		/// <summary>
		/// Holds the type descriptor for this model
		/// </summary>
		private readonly ModelTypeDescriptor mModelTypeDescriptor;

		/// <summary>
		/// Forces IsReadOnly to report true whatever the lock state is. It starts false and changes
		/// only through SetReadOnly.
		/// </summary>
		private bool mReadOnly;

		/// <summary>
		/// When true, TryEnsureModel returns any live cached model and skips the hierarchy sanity
		/// check. It starts false and changes only through SetUnsafeMode.
		/// </summary>
		private bool mUnsafe;

		#endregion Fields

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="ObjectProxy"/> class.
		/// </summary>
		/// <param name="aModel">The model.</param>
		internal ObjectProxy(BaseModel aModel)
			: this(aModel == null ? 0 : aModel.Id)
		{
			// The chained constructor has already resolved the model by Id and picked the
			// descriptor. Storing the given instance afterwards lets later lookups reuse it while
			// it stays alive. A null model gives the proxy Id 0.
			if (aModel != null)
			{
				mModelRef = new WeakReference(aModel);
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ObjectProxy"/> class.
		/// </summary>
		/// <param name="aId">The id.</param>
		internal ObjectProxy(ulong aId)
		{
			Id = aId;
			mReadOnly = false;
			mUnsafe = false;

			// mModelRef is still null at this point, so the model is looked up in the repository
			// by Id. The descriptor chosen here is kept for the proxy's whole lifetime, so the
			// capability flags and TypeName reflect the type found at construction.
			BaseModel rModel = TryEnsureModel();
			if (rModel != null)
			{
				// A null descriptor for the resolved class aborts construction with
				// NotImplementedException, naming the class.
				mModelTypeDescriptor = ModelTypeRegistry.GetOrCreateDescriptor(rModel.GetType());
				if (mModelTypeDescriptor == null)
				{
					throw new NotImplementedException("No type descriptor provided for class: " + rModel.GetType().FullName);
				}
			}
			else
			{
				// An unresolved id still gives a usable proxy with the invalid-reference
				// descriptor: IsValid reports false and model-based calls throw ModelNotFound.
				mModelTypeDescriptor = ModelTypeRegistry.GetInvalidModelReferenceDescriptor();
			}
		}

		#endregion Constructors

		#region Props

		/// <summary>
		/// Gets the ID of the model
		/// </summary>
		public ulong Id { get; internal set; }

		/// <summary>
		/// Gets a value indicating whether this object is customizeable.
		/// </summary>
		public bool IsCustomizeable
		{
			// This and the other capability flags read only the descriptor fixed at construction
			// and never resolve the model, so they still answer after the object is deleted.
			get { return mModelTypeDescriptor.IsCustomizeable; }
		}

		/// <summary>
		/// Gets a value indicating whether this object is connectable.
		/// </summary>
		public bool IsConnectable
		{
			get { return mModelTypeDescriptor.IsConnectable; }
		}

		/// <summary>
		/// Gets a value indicating whether this object can have attachments.
		/// </summary>
		public bool CanHaveAttachments
		{
			get { return mModelTypeDescriptor.CanHaveAttachments; }
		}

		/// <summary>
		/// Gets a value indicating whether this object has a technical name.
		/// </summary>
		public bool HasTechnicalName
		{
			get { return mModelTypeDescriptor.HasTechnicalName; }
		}

		/// <summary>
		/// Gets a value indicating whether this object has a preview image.
		/// </summary>
		public bool HasPreviewImage
		{
			get { return mModelTypeDescriptor.HasPreviewImage; }
		}

		/// <summary>
		/// Gets a value indicating whether this object has a calculated display name.
		/// </summary>
		public bool IsDisplayNameCalculated
		{
			get { return mModelTypeDescriptor.IsDisplayNameCalculated; }
		}

		/// <summary>
		/// Gets a value indicating whether this object has display name.
		/// </summary>
		public bool HasDisplayName
		{
			get { return mModelTypeDescriptor.HasDisplayName; }
		}

		/// <summary>
		/// Gets a value indicating whether this object can have children (i.e. is a folder).
		/// </summary>
		public bool CanHaveChildren
		{
			get { return mModelTypeDescriptor.CanHaveChildren; }
		}

		/// <summary>
		/// Gets a value indicating whether this instance is folder.
		/// </summary>
		public bool IsFolder
		{
			get { return mModelTypeDescriptor.IsFolder; }
		}

		/// <summary>
		/// Gets a value indicating whether this instance is a user folder.
		/// </summary>
		public bool IsUserFolder
		{
			get { return mModelTypeDescriptor.IsUserFolder; }
		}

		/// <summary>
		/// Gets a value indicating whether this instance is a system folder.
		/// </summary>
		public bool IsSystemFolder
		{
			get { return mModelTypeDescriptor.IsSystemFolder; }
		}

		/// <summary>
		/// Gets a value indicating whether this object has a text.
		/// </summary>
		public bool HasText
		{
			// Property keys are looked up in lower case, so the name is lowered first. The Color,
			// ShortId and ExternalId checks below work the same way.
			get { return mModelTypeDescriptor.Properties.ContainsKey("Text".ToLowerInvariant()); }
		}

		/// <summary>
		/// Gets a value indicating whether this object has a color.
		/// </summary>
		public bool HasColor
		{
			get { return mModelTypeDescriptor.Properties.ContainsKey("Color".ToLowerInvariant()); }
		}

		/// <summary>
		/// Gets a value indicating whether this object has a short id.
		/// </summary>
		public bool HasShortId
		{
			get { return mModelTypeDescriptor.Properties.ContainsKey("ShortId".ToLowerInvariant()); }
		}

		/// <summary>
		/// Gets a value indicating whether this object has a external id.
		/// </summary>
		public bool HasExternalId
		{
			get { return mModelTypeDescriptor.Properties.ContainsKey("ExternalId".ToLowerInvariant()); }
		}

		/// <summary>
		/// Gets the name of the type.
		/// </summary>
		public string TypeName
		{
			get { return mModelTypeDescriptor.TypeName; }
		}

		/// <summary>
		/// Gets the type of this object.
		/// </summary>
		public ObjectType ObjectType
		{
			get { return mModelTypeDescriptor.ObjectType; }
		}

		/// <summary>
		/// Gets a value indicating whether this object is still valid (i.e. not deleted).
		/// </summary>
		public bool IsValid
		{
			// Validity comes from a fresh resolution on each call, so a proxy can turn invalid
			// between two calls once its object is deleted.
			get { return TryEnsureModel() != null; }
		}

		/// <summary>
		/// Gets a value indicating whether this instance is read only.
		/// </summary>
		public bool IsReadOnly
		{
			get
			{
				// The explicit flag set through SetReadOnly overrides everything else.
				if (mReadOnly)
				{
					return true;
				}

				BusinessModel businessModel = TryEnsureModel() as BusinessModel;
				// Only business models are checked against the lock manager. Anything else,
				// including a model that no longer resolves, counts as read-only.
				if (businessModel == null)
				{
					return true;
				}

				// The object is writable only while the lock on the model is acquired. Without it
				// every setter and list edit throws AccessDenied.
				return !LockManager.Instance.IsAcquired(businessModel);
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance can be moned to a different partition.
		/// </summary>
		public bool CanBePartitioned
		{
			get
			{
				// The listed object kinds can always move to another partition. Other kinds
				// qualify only if they are folders, and system folders are refused because that
				// check runs first. Example: a user folder of an unlisted type reaches the default
				// branch and returns true.
				switch (ObjectType)
				{
					case ObjectType.ObjectDefinition:
					case ObjectType.Flow:
					case ObjectType.Location:
					case ObjectType.Dialogue:
					case ObjectType.DialogueFragment:
					case ObjectType.Namespace:
						return true;
					default:
						{
							if (IsSystemFolder)
							{
								return false;
							}
							if (IsUserFolder || IsFolder)
							{
								return true;
							}

							break;
						}
				}
				// Unlisted types that are not folders end up here.
				return false;
			}
		}

		/// <summary>
		/// Returns if the object holds a partition.
		/// </summary>
		public bool HoldsPartition
		{
			get
			{
				// An object without a parent counts as holding a partition. Otherwise it holds one
				// exactly when its partition id differs from its parent's, for example a folder
				// assigned to a partition that its parent is not in.
				var parent = this.GetParent();
				if (parent == null)
				{
					return true;
				}
				return this.GetPartitionId() != parent.GetPartitionId();
			}
		}

		#endregion Props

        /// <summary>
        /// The associated result set.
        /// </summary>
        internal ResultSet ResultSet { get; set; }

		#region Methods

		#region Standard methods

		/// <summary>
		/// Determines whether the specified <see cref="object"/> is equal to the current <see cref="ObjectProxy"/>.
		/// </summary>
		/// <param name="obj">The obj.</param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			return Equals(obj as ObjectProxy);
		}

		/// <summary>
		/// Hashcode calculation
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			// Hashing and equality use only Id. Two proxies created separately for the same object
			// are therefore equal and share a hash even when their read-only or unsafe flags
			// differ.
			return Id.GetHashCode();
		}

		/// <summary>
		/// Compare proxy objects by its model id
		/// </summary>
		/// <param name="other"></param>
		/// <returns></returns>
		public bool Equals(ObjectProxy other)
		{
			return !ReferenceEquals(other, null) && Id == other.Id;
		}

		/// <summary>
		/// Equality covers nulls
		/// </summary>
		/// <param name="aPr1"></param>
		/// <param name="aPr2"></param>
		/// <returns></returns>
		public static bool operator ==(ObjectProxy aPr1, ObjectProxy aPr2)
		{
			// ReferenceEquals avoids calling this operator recursively. Two nulls are equal; null
			// and non-null are not.
			if (ReferenceEquals(aPr1, null))
			{
				return ReferenceEquals(aPr2, null);
			}

			return aPr1.Equals(aPr2);
		}

		/// <summary>
		/// Inequality covers nulls as well
		/// </summary>
		/// <param name="aPr1"></param>
		/// <param name="aPr2"></param>
		/// <returns></returns>
		public static bool operator !=(ObjectProxy aPr1, ObjectProxy aPr2)
		{
			return !(aPr1 == aPr2);
		}

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents this instance.
		/// </summary>
		/// <returns>
		/// A <see cref="System.String"/> that represents this instance.
		/// </returns>
		public override string ToString()
		{
			// The display name needs a live model. Any failure, such as a deleted object, gives an
			// empty string, so ToString never throws.
			try
			{
				return GetDisplayName();
			}
			catch
			{
				return String.Empty;
			}
		}

		#endregion Standard methods

		#region Property value methods

		/// <summary>
		/// Returns the list of an object reference property.
		/// </summary>
		/// <param name="aFieldDescriptor">The descriptor of the property.</param>
		/// <param name="aModel">The model.</param>
		/// <returns></returns>
		private ICustodianObservableList GetObjectReferenceList(FieldDescriptor aFieldDescriptor, BaseModel aModel)
		{
			// A reference property comes back either as a plain observable list or as a strip
			// collection that wraps one. The wrapper is unwrapped, so callers always work on the
			// inner dependency list. Null means the property has no list yet.
			object rValue = ModelTypeRegistry.GetModelValue(aModel, aFieldDescriptor);
			if (rValue == null)
			{
				return null;
			}

			ReferenceStripTraitValueModelDependencyCollection depCol = rValue as ReferenceStripTraitValueModelDependencyCollection;
			if (depCol == null)
			{
				return (ICustodianObservableList) rValue;
			}
			return depCol.ModelDependencies;
		}

		/// <summary>
		/// Adds an element to the specified list
		/// </summary>
		/// <param name="aFieldDescriptor">The FieldDescriptor</param>
		/// <param name="aElement">The element</param>
		private void AddElementToList(FieldDescriptor aFieldDescriptor, ObjectProxy aElement)
		{
			// Resolving the model first makes a deleted object fail with ModelNotFound before the
			// read-only check can report AccessDenied.
			BaseModel model = EnsureModel();
			if (IsReadOnly)
			{
				throw new ElravoApiException(ErrorCode.AccessDenied);
			}

			// Query-backed lists are computed from a query, so every edit path refuses them.
			if (aFieldDescriptor.DataSubType == PropertyDataSubType.Query)
			{
				throw new ElravoApiException(ErrorCode.AccessDenied);
			}

			ICustodianObservableList rList = GetObjectReferenceList(aFieldDescriptor, model);
			// Appending means inserting at Count. A property without a list gets index 0, which
			// IsInsertionIndexValid accepts for a null list.
			InsertElementIntoListInternal(aFieldDescriptor, aElement, rList == null ? 0 : rList.Count);
		}

		/// <summary>
		/// Inserts an element into the specified list
		/// </summary>
		/// <param name="aFieldDescriptor"></param>
		/// <param name="aElement"></param>
		/// <param name="aIndex"></param>
		private void InsertElementIntoList(FieldDescriptor aFieldDescriptor, ObjectProxy aElement, int aIndex)
		{
			// This path does not resolve the model first. For a deleted object IsReadOnly treats
			// the missing model as read-only, so AccessDenied is thrown instead of ModelNotFound.
			if (IsReadOnly)
			{
				throw new ElravoApiException(ErrorCode.AccessDenied);
			}

			if (aFieldDescriptor.DataSubType == PropertyDataSubType.Query)
			{
				throw new ElravoApiException(ErrorCode.AccessDenied);
			}

			InsertElementIntoListInternal(aFieldDescriptor, aElement, aIndex);
		}

		/// <summary>
		/// Removes the specific element from the specific list
		/// </summary>
		/// <param name="aFieldDescriptor"></param>
		/// <param name="aElement"></param>
		/// <returns></returns>
		private void RemoveElementFromList(FieldDescriptor aFieldDescriptor, ObjectProxy aElement)
		{
			EnsureModel();
			if (IsReadOnly)
			{
				throw new ElravoApiException(ErrorCode.AccessDenied);
			}

			if (aFieldDescriptor.DataSubType == PropertyDataSubType.Query)
			{
				throw new ElravoApiException(ErrorCode.AccessDenied);
			}

			// Removal goes by object id, and the first matching element is removed. An element
			// that is not in the list is ignored without error.
			int rIndex = FindIndex(aFieldDescriptor, aElement);
			if (rIndex >= 0)
			{
				RemoveElementFromListAtIndex(aFieldDescriptor, rIndex);
			}
		}

		/// <summary>
		/// Removes the specific element from the specific list
		/// </summary>
		/// <param name="aFieldDescriptor"></param>
		/// <param name="aIndex"></param>
		/// <returns></returns>
		private void RemoveElementFromListAtIndex(FieldDescriptor aFieldDescriptor, int aIndex)
		{
			BaseModel model = EnsureModel();
			if (IsReadOnly)
			{
				throw new ElravoApiException(ErrorCode.AccessDenied);
			}

			if (aFieldDescriptor.DataSubType == PropertyDataSubType.Query)
			{
				throw new ElravoApiException(ErrorCode.AccessDenied);
			}

			ICustodianObservableList list = GetObjectReferenceList(aFieldDescriptor, model);
			// Valid removal indices run from 0 to Count-1. When no list exists, every index is out
			// of range.
			if (list == null || aIndex < 0 || aIndex >= list.Count)
			{
				throw new ElravoApiException(ErrorCode.OutOfRange);
			}

			// The removal runs inside ApiHelper.DoWrapped, as the other model writes in this class
			// do.
			ApiHelper.DoWrapped(() => list.RemoveAtAndDispose(aIndex));
		}

        /// <summary>
        /// Determines whether the given index is valid for the collection.
        /// </summary>
        /// <param name="aList">The ICollection.</param>
        /// <param name="aIndex">The index.</param>
        /// <returns>True, if the index if valid for the collection, false otherwise.</returns>
        private bool IsInsertionIndexValid(ICollection aList, int aIndex)
        {
            // An insertion may target any existing position or the position one past the end.
            // Example: a list of 3 accepts 0 to 3 and rejects -1 and 4. A list that does not exist
            // yet accepts only 0.
            if (aIndex < 0)
            {
                return false;
            }

            if (aList == null && aIndex != 0)
            {
                return false;
            }

            if (aList != null && aIndex > aList.Count)
            {
                return false;
            }

            return true;
        }

		/// <summary>
		/// Inserts an element into the specified list (performed by the editor AFTER checking the constraints).
		/// </summary>
		/// <param name="aFieldDescriptor"></param>
		/// <param name="aElement"></param>
		/// <param name="aIndex"></param>
		private void InsertElementIntoListInternal(FieldDescriptor aFieldDescriptor, ObjectProxy aElement, int aIndex)
		{
		    // Both this model and the inserted one must still exist. If either is missing,
		    // ModelNotFound is thrown before anything changes.
		    BaseModel model = EnsureModel();
            BaseModel modelValue = aElement.EnsureModel();

			ICustodianObservableList rList = GetObjectReferenceList(aFieldDescriptor, model);

            // The index is checked against the list as it exists now, and a null list passes only
            // for index 0.
            if (!IsInsertionIndexValid(rList, aIndex))
            {
                throw new ElravoApiException(ErrorCode.OutOfRange);
            }

			ApiHelper.DoWrapped(() =>
								{
                                    object rObj = null;
									switch (aFieldDescriptor.DataSubType)
									{
										case PropertyDataSubType.Attachment:
											// Besides the read-only and index checks, this applies
											// the per-property strip rules of MayInsertToList. A
											// refused object throws InvalidObjectForStrip.
											if (!MayInsertToList(aFieldDescriptor, rList, (BusinessModel)model, (BusinessModel)modelValue, aIndex))
											{
												throw new ElravoApiException(ErrorCode.InvalidObjectForStrip, "Invalid object for strip");
											}

											// A template-defined attachment property may have no
											// stored value yet. Its trait value is then created or
											// overridden on the model's feature storage, so there
											// is a list to insert into. A built-in property
											// without a list raises InternalError.
											if (rList == null)
											{
												if (aFieldDescriptor.IsCustomProperty)
												{
													IModelWithFeatureStorage cmt = (IModelWithFeatureStorage) model;
													var traitDef = ModelTypeRegistry.FindTrait(model, aFieldDescriptor);
													var tvRef = TraitManager.Instance.GetOrOverrideTraitDataValue<ReferenceStripTraitValueModelDependencyCollection>(cmt, new ModelReference<TraitOverride>(traitDef.BaseTrait.Id));
													rList = tvRef.ModelDependencies;
												}
												else
												{
													throw new ElravoApiException(ErrorCode.InternalError, "Non CMT property is null!");
												}
											}


											// Attachment strips hold dependency objects that link
											// the owner to the target, not the target model
											// itself.
											rObj = ModelDependencyHelper.CreateGenericModelDependency((BusinessModel)model, (BusinessModel)modelValue);
											break;

										case PropertyDataSubType.Asset:
											// Asset lists hold the model instance directly, which
											// is why FindIndex casts their elements to
											// BusinessModel.
											rObj = modelValue;
											break;

										case PropertyDataSubType.Object:
											// The element is built by reflection from the list's
											// declared element type and given the id of the
											// inserted object. The list therefore receives a
											// reference item rather than the model.
											Type modelDependencyItemType = rList.ElementType.DotNetType;
											rObj = Utils.StaticUtils.ReflectUtils.FastCreateObject(modelDependencyItemType, new Type[] { typeof(ulong) }, new object[] { aElement.Id });
											break;

										default:
											throw new ElravoApiException(ErrorCode.OperationNotValid);
									}

									// The insert runs in the same wrapped action as the element
									// creation, so a failure anywhere in the block surfaces
									// through DoWrapped.
									rList.Insert(aIndex, rObj);
								});
		}

		/// <summary>
		/// Determines whether we may insert a model into the list
		/// </summary>
		/// <param name="aFieldDescriptor"></param>
		/// <param name="aElement"></param>
		/// <param name="aIndex"></param>
		/// <returns></returns>
		private bool MayInsertToList(FieldDescriptor aFieldDescriptor, ObjectProxy aElement, int aIndex)
		{
			// Both models must exist, or ModelNotFound is thrown before any rule is checked.
			BaseModel model = EnsureModel();
			BaseModel modelValue = aElement.EnsureModel();

			ICustodianObservableList rList = GetObjectReferenceList(aFieldDescriptor, model);

			return MayInsertToList(aFieldDescriptor, rList, (BusinessModel)model, (BusinessModel)modelValue, aIndex);
		}

		/// <summary>
		/// Determines whether we may insert a model into the list with given values
		/// </summary>
		/// <param name="aFieldDescriptor"></param>
		/// <param name="aList"></param>
		/// <param name="aModel"></param>
		/// <param name="aModelValue"></param>
		/// <param name="aIndex"></param>
		/// <returns></returns>
		private bool MayInsertToList(FieldDescriptor aFieldDescriptor, ICustodianObservableList aList, BusinessModel aModel, BusinessModel aModelValue, int aIndex)
		{
			// Every refusal returns false instead of throwing, so callers can test a change before
			// calling the throwing insert.
			if (IsReadOnly)
			{
				return false;
			}

			if (aFieldDescriptor.DataSubType == PropertyDataSubType.Query)
			{
				return false;
			}

			if (!IsInsertionIndexValid(aList, aIndex))
			{
				return false;
			}

			switch (aFieldDescriptor.DataSubType)
			{
                // Only attachment strips carry rules on the object type. Asset and object lists
                // pass once the generic checks succeed.
                case PropertyDataSubType.Attachment:
		            {
		                // Template-defined strips are checked against the trait that defines them
		                // on this model. Built-in strips are checked through the property info of
		                // the model's class, and an unknown property name is refused.
		                if (aFieldDescriptor.IsCustomProperty)
		                {
		                    TraitOverride traitDef = ModelTypeRegistry.FindTrait(aModel, aFieldDescriptor);
		                    return ModelTypeRegistry.IsValidCmtStripObject(new ModelReference<TraitOverride>(traitDef), aFieldDescriptor, aModelValue);
		                }

		                ModelTypeDescriptor lModelTypeDescriptor = ModelTypeRegistry.GetOrCreateDescriptor(aModel.GetType());
		                ModelPropertyInfo lPropertyInfo;
		                if (!lModelTypeDescriptor.Properties.TryGetValue(aFieldDescriptor.FieldName.ToLowerInvariant(), out lPropertyInfo))
		                {
		                    return false;
		                }
		                return lPropertyInfo.IsValidStripObject(aModel, aModelValue);
		            }
			}

			return true;
		}

		/// <summary>
		/// Clears the list
		/// </summary>
		/// <param name="aFieldDescriptor"></param>
		private void ClearList(FieldDescriptor aFieldDescriptor)
		{
			BaseModel model = EnsureModel();
			if (IsReadOnly)
			{
				throw new ElravoApiException(ErrorCode.AccessDenied);
			}

			if (aFieldDescriptor.DataSubType == PropertyDataSubType.Query)
			{
				throw new ElravoApiException(ErrorCode.AccessDenied);
			}

			ICustodianObservableList rList = GetObjectReferenceList(aFieldDescriptor, model);
			// A property with no list yet has nothing to clear, and this counts as success.
			if (rList == null)
			{
				return;
			}

			ApiHelper.DoWrapped(() => rList.ClearAndDispose());
		}

		/// <summary>
		/// Finds the index of the specific object in the list
		/// </summary>
		/// <param name="aFieldDescriptor"></param>
		/// <param name="aElement"></param>
		/// <returns></returns>
		private int FindIndex(FieldDescriptor aFieldDescriptor, ObjectProxy aElement)
		{
			BaseModel model = EnsureModel();
			ICustodianObservableList rList = GetObjectReferenceList(aFieldDescriptor, model);
			if (rList == null)
			{
				return -1;
			}

			// Elements are matched by object id, read according to what the list stores: the
			// current target of a dependency for attachments, the model itself for assets, and a
			// reference for object lists. Other sub types throw OperationNotValid.
			switch (aFieldDescriptor.DataSubType)
			{
				case PropertyDataSubType.Attachment:
					return rList.FindIndexBase(o => ((ModelDependency)o).CurrentModel.Id == aElement.Id);

				case PropertyDataSubType.Asset:
                    return rList.FindIndexBase(o => ((BusinessModel)o).Id == aElement.Id);

				case PropertyDataSubType.Object:
					return rList.FindIndexBase(o => ((IModelReference)o).Id == aElement.Id);

				default:
					throw new ElravoApiException(ErrorCode.OperationNotValid);
			}
		}

		#endregion Property value methods

		/// <summary>
		/// Sets the template of a model; must be called within the editor thread
		/// </summary>
		/// <param name="aTemplate"></param>
		private void SetTemplate(ModelTemplate aTemplate)
		{
			// The model is resolved before the checks, so a deleted object throws ModelNotFound. A
			// model without feature storage is refused with UnsupportedFeature only after the
			// read-only and template-type checks.
			IModelWithFeatureStorage model = EnsureModel() as IModelWithFeatureStorage;
			if (IsReadOnly)
			{
				throw new ElravoApiException(ErrorCode.AccessDenied);
			}

			// A template applies only to objects of exactly the .NET type it was made for. A null
			// template skips this check and removes the current template.
			if (aTemplate != null && aTemplate.ModelType.DotNetType != mModelTypeDescriptor.DotNetType)
			{
				throw new ElravoApiException(ErrorCode.InvalidTemplateType);
			}

			if (model == null)
			{
				throw new ElravoApiException(ErrorCode.UnsupportedFeature);
			}

			ApiHelper.DoWrapped(() => TraitManager.Instance.SwitchModelTemplate(aTemplate, model));
		}

		/// <summary>Sorts the pin list by the pin index</summary>
		/// <param name="aPinList"></param>
		private void SortPins(List<ObjectProxy> aPinList)
		{
			aPinList.Sort(PinSorter);
		}

		/// <summary>Compares two pins by their pin index</summary>
		/// <param name="aObj1"></param>
		/// <param name="aObj2"></param>
		/// <returns></returns>
		private int PinSorter(ObjectProxy aObj1, ObjectProxy aObj2)
		{
			// Entries that are not pins sort before pins, and pins sort by ascending PinIndex.
			// Example: pins with indices 2 and 0 plus one non-pin sort as non-pin, 0, 2. Resolving
			// a deleted entry throws ModelNotFound.
			Pin pin1 = aObj1.EnsureModel() as Pin;
			Pin pin2 = aObj2.EnsureModel() as Pin;

			if (pin1 == null && pin2 == null)
			{
				return 0;
			}

			if (pin1 == null)
			{
				return -1;
			}

			if (pin2 == null)
			{
				return 1;
			}

			return pin1.PinIndex.CompareTo(pin2.PinIndex);
		}

		/// <summary>
		/// Converts a list of models into a list of ObjectProxys
		/// </summary>
		/// <param name="aList"></param>
		/// <returns></returns>
		private List<ObjectProxy> CollectionToProxyList(IList aList)
		{
            List<ObjectProxy> rList = new List<ObjectProxy>();
            // foreach casts each element to BaseModel, so any other element type throws
            // InvalidCastException. Each model gets a new proxy.
            foreach (BaseModel rItem in aList)
		    {
                rList.Add(new ObjectProxy(rItem));
		    }

		    return rList;
		}

		/// <summary>Converts the given CMT reference list into a proxy list.</summary>
		/// <param name="aList">A IList of (Model+Modelreferences).</param>
		/// <returns>A ObjectProxy list.</returns>
		private List<ObjectProxy> DependencyCollectionToProxyList(IList aList)
		{
            List<ObjectProxy> rList = new List<ObjectProxy>();
			if (aList == null)
			{
				return rList;
			}

            // Three element shapes are accepted: a dependency (its current target's id is
            // wrapped), a model reference (its business model is wrapped) and a business model
            // itself. Anything else is reported through DebugUtils.Fail and is not added.
            foreach (object item in aList)
            {
                var dep = item as ModelDependency;
                if (dep != null)
                {
                    // Wrapping by id makes the new proxy resolve the target through the repository
                    // instead of reusing the dependency's instance.
                    rList.Add(new ObjectProxy(dep.CurrentModel.Id));
                }
                else if (item is IModelReference)
                {
                    var bm = ((IModelReference)item).BaseModel as BusinessModel;
                    rList.Add(new ObjectProxy(bm));
                }
                else if (item is BusinessModel)
                {
                    var bm = item as BusinessModel;
                    rList.Add(new ObjectProxy(bm));
                }
                else
                {
                    Utils.StaticUtils.DebugUtils.Fail("Got an object of type '{0}', which was unexpected for a model list", item.GetType().Name);
                }
            }
			return rList;
		}

		/// <summary>
		/// Sets a value of this object proxy; delegated to the model
		/// </summary>
		/// <param name="aDescriptor"></param>
		/// <param name="aValue"></param>
		private void SetValue(FieldDescriptor aDescriptor, object aValue)
		{
			// The model is resolved before the read-only check, so ModelNotFound comes before
			// AccessDenied. No conversion of aValue happens here; the registry receives it as
			// given.
			BaseModel model = EnsureModel();
			if (IsReadOnly)
			{
				throw new ElravoApiException(ErrorCode.AccessDenied);
			}

			ApiHelper.DoWrapped(() => ModelTypeRegistry.SetModelValue(model, aDescriptor, aValue));
		}

		/// <summary>
		/// Gets a value of this model proxy; delegated to the underlying model
		/// </summary>
		/// <param name="aDescriptor"></param>
		internal object GetValue(FieldDescriptor aDescriptor)
		{
			BaseModel model = EnsureModel();
			object rValue = ModelTypeRegistry.GetModelValue(model, aDescriptor);
			if (rValue == null)
			{
				if (aDescriptor.DataType == PropertyDataType.ObjectList)
				{
					// General behavior destiction: In C# a list is always supposed to be non-null
					// in Udb this is not the case. In the context of the API, we handle is as it would be a null list.
					// Due to backwards compatibility, we return at least an empty list.
					return new List<ObjectProxy>().AsReadOnly();
				}

				return null;
			}

			switch (aDescriptor.DataType)
			{
				// Text values come in two shapes: multi-language text is returned through
				// LocalizationHelper, and script expressions are converted to their design form by
				// ScriptingManager. Anything else falls back to ToString.
				case PropertyDataType.Text:
					{
						ElravoMultiLanguageText text = rValue as ElravoMultiLanguageText;
						if (text != null)
						{
							return LocalizationHelper.Instance.GetText(text);
						}

						ScriptTraitExpression expr = rValue as ScriptTraitExpression;
						if (expr != null)
						{
							return ScriptingManager.Instance.ConvertScriptToDesignForm(expr);
						}

						return rValue.ToString();
					}

				case PropertyDataType.Color:
					// The framework colour is turned into its native WPF colour, which is what
					// GetColor unboxes.
					return (rValue as Elravo.ModelFramework.Types.Color).NativeColor;

				case PropertyDataType.Int:
					// Convert.ToInt32 normalises whatever numeric type is stored, so callers can
					// unbox the result as int. A value outside the int range throws
					// OverflowException.
					return Convert.ToInt32(rValue);

				case PropertyDataType.Object:
					{
                        // An object reference arrives as a dependency, a reference or a model. A
                        // reference with id 0 stands for an empty slot and gives null; otherwise
                        // ApiHelper wraps the id or the model into a proxy.
                        ModelDependency modelDependency = rValue as ModelDependency;
						IModelReference modelReference;
                        if (modelDependency != null)
                        {
                            modelReference = modelDependency.CurrentModel;
                        }
                        else
                        {
                            modelReference = rValue as IModelReference;
                        }

                        if (modelReference != null)
                        {
                            if (modelReference.Id != 0)
                            {
                                return ApiHelper.WrapModel(modelReference.Id);
                            }
                            return null;
                        }

					    BaseModel baseModel = rValue as BaseModel;
					    if (baseModel != null)
					    {
					        return ApiHelper.WrapModel(baseModel);
					    }

					    return null;
					}

				case PropertyDataType.ObjectList:
					{
						// For template properties, query results are wrapped item by item and
						// returned read-only, and strip collections are unwrapped to their
						// dependency list. Any other value yields an empty read-only list.
						if (aDescriptor.IsCustomProperty)
						{
							if (aDescriptor.DataSubType == PropertyDataSubType.Query)
							{
								List<ObjectProxy> objectList = rValue != null ? CollectionToProxyList(rValue as IList) : new List<ObjectProxy>();
								return objectList.AsReadOnly();
							}
							ReferenceStripTraitValueModelDependencyCollection depCol = rValue as ReferenceStripTraitValueModelDependencyCollection;
							if (depCol != null)
							{
								return DependencyCollectionToProxyList(depCol.ModelDependencies);
							}
							return new List<ObjectProxy>().AsReadOnly();
						}

						// Built-in list properties go through the same element-shape conversion as
						// strips. A value that is not an IList becomes an empty list there.
						IList rList = rValue as IList;
						return DependencyCollectionToProxyList(rList);
					}

				default:
					// Other data types are returned unchanged.
					return rValue;
			}
		}

        #region Finding result set columns

        /// <summary>Resolves the descriptor of the result set column with the given index.</summary>
        /// <param name="aColumnIndex">Index of the column in the result set.</param>
        /// <returns>The <see cref="FieldDescriptor"/> of the column.</returns>
        private FieldDescriptor FindColumn(int aColumnIndex)
        {
            // Resolving the model first makes a deleted object throw ModelNotFound even when the
            // index is valid.
            EnsureModel();
            FieldDescriptor rColumnInfo;

            // A proxy from a query shares the result set's columns, so index n is the n-th column
            // of that set. A standalone proxy knows only the columns it has looked up by name, in
            // lookup order. Example: after this["Text"] and then this["Color"], index 0 is Text
            // and index 1 is Color; before the first name lookup every index is out of range.
            if (ResultSet != null)
            {
                if (aColumnIndex < 0 || aColumnIndex >= ResultSet.Columns.Count)
                {
                    throw new ElravoApiException(ErrorCode.ColumnNotFound);
                }

                rColumnInfo = ResultSet.mInternalColumns[aColumnIndex];
            }
            else
            {
                if (mColumnInfos == null)
                {
                    mColumnInfos = new ListDictionary<string, FieldDescriptor>();
                }

                if (aColumnIndex < 0 || aColumnIndex >= mColumnInfos.Count)
                {
                    throw new ElravoApiException(ErrorCode.ColumnNotFound);
                }

                rColumnInfo = mColumnInfos[aColumnIndex];
            }

            return rColumnInfo;
        }

        /// <summary>Resolves the descriptor of the result set column with the given name. Throws exceptions on error.</summary>
        /// <param name="aColumnName">The name of the column.</param>
        /// <returns>The <see cref="FieldDescriptor"/> or the column (cannot be null).</returns>
        private FieldDescriptor FindColumn(string aColumnName)
        {
            return FindColumn(aColumnName, true);
        }

        /// <summary>Resolves the descriptor of the result set column with the given name.</summary>
        /// <param name="aColumnName">The name of the column.</param>
        /// <param name="aThrow">True, to throw an exception on error. False, to suppress exceptions.</param>
        /// <returns>The <see cref="FieldDescriptor"/> or the column.</returns>
        private FieldDescriptor FindColumn(string aColumnName, bool aThrow)
        {
            // ensure, this object is still there
            EnsureModel();
            FieldDescriptor rColumnInfo;

            try
            {
                if (ResultSet != null)
                {
                    // The result set creates the column on first use and shares it with every
                    // proxy of that set.
                    rColumnInfo = ResultSet.GetOrCreateColumn(aColumnName, null);
                }
                else
                {
                    if (mColumnInfos == null)
                    {
                        mColumnInfos = new ListDictionary<string, FieldDescriptor>();
                    }

                    // Descriptors are cached by name, so repeated lookups reuse the same
                    // descriptor and keep its index. A new column takes the next free index, which
                    // FindColumn(int) and GetColumnIndex rely on.
                    if (!mColumnInfos.TryGetValue(aColumnName, out rColumnInfo))
                    {
                        // create a new columnInfo
                        rColumnInfo = ModelTypeRegistry.CreateFieldDescriptor(aColumnName, mModelTypeDescriptor);
                        rColumnInfo.Index = mColumnInfos.Count;

                        // and save it for later usage
                        mColumnInfos.Add(aColumnName, rColumnInfo);
                    }
                }
            }
            catch (ParseException)
            {
                // A name the registry cannot parse counts as not found, so the ParseException does
                // not reach the caller.
                rColumnInfo = null;
            }

            // With aThrow false the caller gets null, which HasProperty turns into false.
            if (rColumnInfo == null)
            {
                if (aThrow)
                {
                    throw new ElravoApiException(ErrorCode.ColumnNotFound);
                }
            }
            return rColumnInfo;
        }

        #endregion Finding result set columns

        #region Model management

        /// <summary>
        /// Fetches the model represented by this proxy from the Repository; if it's null, it will be re-fetched again
        /// </summary>
        /// <returns></returns>
        private BaseModel TryEnsureModel()
		{
			BaseModel rModel;
            // The weakly held instance is reused only while it is alive and either unsafe mode is
            // on or it is a hierarchical model that reports itself sane. In every other case,
            // including live models that are not hierarchical, the model is fetched from the
            // repository by Id.
            if (mModelRef != null)
            {
                rModel = mModelRef.Target as BaseModel;
                if (rModel != null)
                {
                    if (mUnsafe)
                    {
                        return rModel;
                    }

                    // ensure the hierarchy is valid if it is a HierarchicalModel
                    HierarchicalModel hierarchyModel = rModel as HierarchicalModel;
                    if (hierarchyModel != null && hierarchyModel.IsSane)
                    {
                        return rModel;
                    }
                }
            }

			// we need to query again
			rModel = ModelRepository.Instance.GetModel(Id);
			// A successful lookup refreshes the weak reference. A failed one leaves the old
			// reference in place and returns null.
			if (rModel != null)
			{
				mModelRef = new WeakReference(rModel);
			}

			return rModel;
		}

		/// <summary>
		/// Tries to get a model - throws an exception if no model was found
		/// </summary>
		/// <returns>The model.</returns>
		/// <exception cref="ElravoApiException">Information must exist.</exception>
		private BaseModel EnsureModel()
		{
			// Null from the resolver means the object is gone, and this becomes ModelNotFound with
			// the id in the message.
			BaseModel rModel = TryEnsureModel();
			if (rModel == null)
			{
				// we can't contine here
				throw new ElravoApiException(ErrorCode.ModelNotFound,
											 string.Format("Object with ID '{0}' is not (longer) available", Id));
			}

			return rModel;
		}

		#endregion Model management
		/// <summary>
		/// Adds an input or output pin to a connectable model once ConnectableModelHelper.CanAddPin
		/// allows that pin type, otherwise it throws UnsupportedAction. After AddPin runs, the last
		/// entry of the matching pin list is taken as the new pin and returned wrapped. A
		/// descriptor or model that is not connectable throws ExpectedConnectableObject.
		/// </summary>
		private ObjectProxy CreatePin(bool aInputPin)
		{
			if (!IsConnectable)
			{
				throw new ElravoApiException(ErrorCode.ExpectedConnectableObject);
			}

			BaseModel model = EnsureModel();
			if (IsReadOnly)
			{
				throw new ElravoApiException(ErrorCode.AccessDenied);
			}

			ConnectableModel cm = model as ConnectableModel;
			if (cm != null)
			{
				PinType pinType = aInputPin ? PinType.Input : PinType.Output;
				if (!ConnectableModelHelper.CanAddPin(cm, pinType))
				{
					throw new ElravoApiException(ErrorCode.UnsupportedAction);
				}

				ApiHelper.DoWrapped(() => ConnectableModelHelper.AddPin(cm, pinType));
				return ApiHelper.WrapModel(aInputPin ? cm.InputPins[cm.InputPins.Count - 1] : cm.OutputPins[cm.OutputPins.Count - 1]);
			}

			throw new ElravoApiException(ErrorCode.ExpectedConnectableObject);
		}

		/// <summary>
		/// Removes the pin at the given position of the input or output list. The index goes
		/// through GetInputPin or GetOutputPin, so a negative index throws ArgumentException and
		/// one at or past the end throws IndexOutOfRangeException before CanRemovePin is asked. A
		/// refused removal throws CannotRemovePin.
		/// </summary>
		private void RemovePin(bool aInputPin, int aPinIndex)
		{
			if (!IsConnectable)
			{
				throw new ElravoApiException(ErrorCode.ExpectedConnectableObject);
			}

			BaseModel model = EnsureModel();
			if (IsReadOnly)
			{
				throw new ElravoApiException(ErrorCode.AccessDenied);
			}

			ConnectableModel cm = model as ConnectableModel;
			if (cm != null)
			{
				ObjectProxy op = aInputPin ? GetInputPin(aPinIndex) : GetOutputPin(aPinIndex);
				Pin pin = ApiHelper.UnwrapModel(op) as Pin;

				if (!ConnectableModelHelper.CanRemovePin(pin))
				{
					throw new ElravoApiException(ErrorCode.CannotRemovePin);
				}

				ApiHelper.DoWrapped(delegate { ConnectableModelHelper.RemovePin(pin); });
				return;
			}

			throw new ElravoApiException(ErrorCode.ExpectedConnectableObject);
		}

		#region Internal: model access and modes

		/// <summary>
		/// Gets the model referenced by this proxy.
		/// </summary>
		/// <returns></returns>
		internal BaseModel GetModel()
		{
			// Unlike EnsureModel, this returns null for a deleted object instead of throwing.
			return TryEnsureModel();
		}

		/// <summary>
		/// A read-only proxy refuses every write with AccessDenied and returns false from the May
		/// checks, whatever the lock state.
		/// </summary>
		internal void SetReadOnly(bool aIsReadOnly)
		{
			mReadOnly = aIsReadOnly;
		}

		/// <summary>
		/// In unsafe mode TryEnsureModel skips the hierarchy sanity check for as long as the cached
		/// model stays alive.
		/// </summary>
		internal void SetUnsafeMode(bool aIsUnsafe)
		{
			mUnsafe = aIsUnsafe;
		}

		#endregion Internal: model access and modes

		#region Expresso API

		/// <summary>
		/// Returns if a exception necessary to throw.
		/// </summary>
		/// <param name="aThrowOnError">If set to <c>true</c> and the Expresso is not supported, a exception is thrown.</param>
		private bool ThrowScriptingNotSupported(bool aThrowOnError)
		{
			// Either throws ScriptingNotSupported or returns false, so the validator can report
			// both modes with one return statement.
			if (aThrowOnError)
			{
				throw new ElravoApiException(ErrorCode.ScriptingNotSupported);
			}
			return false;
		}

		/// <summary>
		/// Check if the given Expresso script is valid
		/// </summary>
		/// <param name="aFieldName"></param>
		/// <param name="aScriptText"></param>
		/// <param name="aThrowOnError"></param>
		/// <returns>Returns whether or not the script is valid</returns>
		private bool ValidateExpressoScript(string aFieldName, string aScriptText, bool aThrowOnError)
		{
			// FindColumn throws ColumnNotFound for an unknown name even when aThrowOnError is
			// false. Only the checks after it honour the flag.
			BaseModel currentModel = EnsureModel();
			FieldDescriptor descriptor = FindColumn(aFieldName);

			// Only properties declared as Expresso scripts can be validated.
			if (descriptor.DataSubType != PropertyDataSubType.Expresso)
			{
				return ThrowScriptingNotSupported(aThrowOnError);
			}

			// When built-in script support is switched off in ScriptingManager, every script is
			// accepted without parsing.
			if (!ScriptingManager.Instance.UseBuiltInScriptSupport)
			{
				return true;
			}

			ScriptingManager sm = ScriptingManager.Instance;

			ScriptExpressionTypes type;
			// The expected expression type depends on where the script lives. A template property
			// takes it from its trait and the model's feature storage; a built-in property takes
			// it from the model itself.
			if (descriptor.IsCustomProperty)
			{
				TraitOverride cmtTrait = ModelTypeRegistry.FindTrait(currentModel, descriptor);
				if (cmtTrait == null)
				{
					if (aThrowOnError)
					{
						throw new ElravoApiException(ErrorCode.AttributeDoesntExist);
					}
					return false;
				}

				type = sm.GetTypeFromUsage(cmtTrait, (currentModel as IModelWithFeatureStorage).FeatureStorage);
			}
			else
			{
				type = sm.GetTypeFromUsage(currentModel as IModelWithExpression);
			}

			// The check runs inside a RepositoryHandle scope and reports only the first error
			// found, whose message becomes the exception text.
			using (var rps = new RepositoryHandle())
			{
				ScriptingErrorInfo err = sm.GetFirstScriptingErrorOn(aScriptText, type, true);
				if (err != ScriptingErrorInfo.NoError)
				{
					if (aThrowOnError)
					{
						throw new ElravoApiException(ErrorCode.ScriptingError, err.ErrorMessage);
					}
					return false;
				}

				return true;
			}
		}

		#endregion

		#region Indexers

		/// <summary>
		/// Gets or sets the value of the property with the given name.
		/// </summary>
		/// <param name="aPropertyName">The name of the property.</param>
		/// <returns></returns>
		public object this[string aPropertyName]
		{
			get
			{
				// The name lookup creates and caches the column on first use, then reads through
				// GetValue. An unknown name throws ColumnNotFound.
				FieldDescriptor descriptor = FindColumn(aPropertyName);
				return GetValue(descriptor);
			}
			set
			{
				// Writes go through SetValue, so its missing-model and read-only checks apply.
				FieldDescriptor descriptor = FindColumn(aPropertyName);
				SetValue(descriptor, value);
			}
		}

		/// <summary>
		/// Gets or sets the value of the property in the column with the given index.
		/// </summary>
		/// <param name="aColumnIndex">The index of the column.</param>
		/// <returns></returns>
		public object this[int aColumnIndex]
		{
			get
			{
				// Index access works only for columns already known from the result set or from
				// earlier name lookups; see FindColumn(int).
				FieldDescriptor descriptor = FindColumn(aColumnIndex);
				return GetValue(descriptor);
			}
			set
			{
				FieldDescriptor descriptor = FindColumn(aColumnIndex);
				SetValue(descriptor, value);
			}
		}

		/// <summary>
		/// Gets the column index of the property with the given name.
		/// </summary>
		/// <param name="aPropertyName">The name of the property.</param>
		/// <returns></returns>
		public int GetColumnIndex(string aPropertyName)
		{
			// Once assigned, the index stays the same for this proxy, so it can be used with the
			// integer indexer afterwards.
			FieldDescriptor descriptor = FindColumn(aPropertyName, true);
			return descriptor.Index;
		}

		#endregion Indexers

		#region Pin

		/// <summary>
		/// Gets the list of input pins; must not be modified directly
		/// </summary>
		/// <returns></returns>
		public IList<ObjectProxy> GetInputPins()
		{
			// The result is a snapshot: each call wraps the current pins into new proxies, so a
			// list obtained earlier does not show later pin changes.
			if (!IsConnectable)
			{
				throw new ElravoApiException(ErrorCode.ExpectedConnectableObject);
			}

			BaseModel model = EnsureModel();

			List<ObjectProxy> proxies = new List<ObjectProxy>();
			ConnectableModel cm = model as ConnectableModel;
			if (cm != null)
			{
				proxies = CollectionToProxyList(cm.InputPins);
				SortPins(proxies);
			}

			return proxies.AsReadOnly();
		}

		/// <summary>
		/// Gets a specific input pin
		/// </summary>
		/// <param name="aIndex"></param>
		/// <returns></returns>
		public ObjectProxy GetInputPin(int aIndex)
		{
			// Range errors here use ArgumentException and IndexOutOfRangeException, not
			// ElravoApiException.
			if (aIndex < 0)
			{
				throw new ArgumentException("aIndex < 0");
			}

			if (!IsConnectable)
			{
				throw new ElravoApiException(ErrorCode.ExpectedConnectableObject);
			}

			BaseModel model = EnsureModel();

			ConnectableModel cm = model as ConnectableModel;
			if (cm != null)
			{
				if (aIndex >= cm.InputPins.Count)
				{
					throw new IndexOutOfRangeException("aIndex greater than input pin count");
				}

				return ApiHelper.WrapModel(cm.InputPins[aIndex]);
			}

			throw new ElravoApiException(ErrorCode.ExpectedConnectableObject);
		}

		/// <summary>
		/// Gets a read-only list of outputpins
		/// </summary>
		/// <returns></returns>
		public IList<ObjectProxy> GetOutputPins()
		{
			// Here the model is resolved before the connectable check, so a deleted object throws
			// ModelNotFound first. GetInputPins runs the two checks in the reverse order.
			BaseModel model = EnsureModel();

			if (!IsConnectable)
			{
				throw new ElravoApiException(ErrorCode.ExpectedConnectableObject);
			}

			List<ObjectProxy> proxies = new List<ObjectProxy>();
			ConnectableModel cm = model as ConnectableModel;
			if (cm != null)
			{
				proxies = CollectionToProxyList(cm.OutputPins);
				SortPins(proxies);
			}

			return proxies.AsReadOnly();
		}

		/// <summary>
		/// Gets a specific output pin
		/// </summary>
		/// <param name="aIndex"></param>
		/// <returns></returns>
		public ObjectProxy GetOutputPin(int aIndex)
		{
			if (aIndex < 0)
			{
				throw new ArgumentException("aIndex < 0");
			}

			if (!IsConnectable)
			{
				throw new ElravoApiException(ErrorCode.ExpectedConnectableObject);
			}

			BaseModel model = EnsureModel();

			ConnectableModel cm = model as ConnectableModel;
			if (cm != null)
			{
				if (aIndex >= cm.OutputPins.Count)
				{
					throw new IndexOutOfRangeException("aIndex greater than output pin count");
				}

				return ApiHelper.WrapModel(cm.OutputPins[aIndex]);
			}

			throw new ElravoApiException(ErrorCode.ExpectedConnectableObject);
		}

		/// <summary>
		/// Adds an input pin.
		/// </summary>
		/// <returns></returns>
		public ObjectProxy AddInputPin()
		{
			// Returns the proxy of the pin just added.
			return CreatePin(true);
		}

		/// <summary>
		/// Removes a input pin.
		/// </summary>
		/// <param name="aPinIndex"></param>
		public void RemoveInputPin(int aPinIndex)
		{
			RemovePin(true, aPinIndex);
		}

		/// <summary>
		/// Adds an output pin.
		/// </summary>
		/// <returns></returns>
		public ObjectProxy AddOutputPin()
		{
			return CreatePin(false);
		}

		/// <summary>
		/// Removes a output pin.
		/// </summary>
		/// <param name="aPinIndex"></param>
		public void RemoveOutputPin(int aPinIndex)
		{
			RemovePin(false, aPinIndex);
		}

		#endregion

		#region General features

		/// <summary>
		/// Gets the childrens from this model; null if this object is not <see cref="CanHaveChildren"/>
		/// </summary>
		/// <returns></returns>
		public IList<ObjectProxy> GetChildren()
		{
			BaseModel model = EnsureModel();
			HierarchicalModel hModel = model as HierarchicalModel;

			// Null, not an empty list, signals an object that cannot have children.
			if (!CanHaveChildren || hModel == null)
			{
				return null;
			}

			// Now tackle special cases
			switch (ObjectType)
			{
				case ObjectType.Dialogue:
				case ObjectType.DialogueFragment:
					{
						// Dialogue children are keyed by their document ordering and sorted by it,
						// so the result follows the dialogue order rather than the storage order.
						// Null entries are skipped.
						ListDictionary<long, ObjectProxy> lWrapedChildren = new ListDictionary<long, ObjectProxy>();
						foreach (HierarchicalModel item in hModel.Children)
						{
							if (item != null)
							{
								long lOrdering = DocumentHelper.GetOrderingFor(item);
								lWrapedChildren.Add(lOrdering, ApiHelper.WrapModel(item));
							}
						}
						lWrapedChildren.Sort();
						return lWrapedChildren.GetValuesList().AsReadOnly();
					}

				case ObjectType.Location:
				case ObjectType.LocationText:
					// Location children are ordered by LocationHelper's z-index comparison.
					List<ObjectProxy> zChildren = hModel.Children.Select(ApiHelper.WrapModel).ToList();
					zChildren.Sort((left, right) => LocationHelper.CompareLocationItemsZIndex(left.GetModel() as IWorldsItem, right.GetModel() as IWorldsItem));
					return zChildren.AsReadOnly();

				case ObjectType.Namespace:
					// For a namespace, its variables are returned as the children.
					return ((Namespace) model).Variables.Select(ApiHelper.WrapModel).ToList().AsReadOnly();
			}

			// Simple list, so return it as read-only
			return CollectionToProxyList(hModel.Children).AsReadOnly();
		}

		/// <summary>
		/// Gets the attachments of this object or null, if CanHaveAttachments is false
		/// </summary>
		/// <returns></returns>
		public IList<ObjectProxy> GetAttachments()
		{
			BaseModel model = EnsureModel();
			if (CanHaveAttachments)
			{
				// Every type whose descriptor allows attachments must implement ICAttachments for
				// this cast. The attachment list goes through the same element conversion as
				// strips.
				return DependencyCollectionToProxyList(((ICAttachments)model).Attachments).AsReadOnly();
			}
			return null;
		}

		/// <summary>
		/// Gets the parent of this element or null, if this is a top-level element
		/// </summary>
		/// <returns>The found parent or null.</returns>
		public ObjectProxy GetParent()
		{
			BaseModel model = EnsureModel();
			HierarchicalModel hModel = model as HierarchicalModel;

			// The project object is always reported as top-level, even if its model has a parent.
			if (hModel == null || hModel.Parent == null || ObjectType == ObjectType.Project)
			{
				return null;
			}

			// A new proxy is created on each call, and it equals other proxies for the same parent
			// through Id.
			return new ObjectProxy(hModel.Parent);
		}

		/// <summary>
		/// Gets the localized DisplayName.
		/// </summary>
		/// <returns></returns>
		public string GetDisplayName()
		{
			// For a NoModel descriptor this returns null without resolving anything, so no
			// ModelNotFound is thrown.
			if (ObjectType == ObjectType.NoModel)
			{
				return null;
			}

			BaseModel model = EnsureModel();
			// Types without a display name give null rather than an error.
			return HasDisplayName ? ModelHelper.GetLocalizedDisplayname(model) : null;
		}

		/// <summary>
		/// Sets the name to show in the editor.
		/// This property only works for models having a name.
		/// </summary>
		/// <param name="aDisplayName"></param>
		public void SetDisplayName(string aDisplayName)
		{
			EnsureModel();
			if (!HasDisplayName)
			{
				throw new ElravoApiException(ErrorCode.AttributeDoesntExist, "DisplayName");
			}

			// The write goes through the string indexer, so the name is resolved as a column and
			// SetValue's read-only check applies.
			this["DisplayName"] = aDisplayName;
		}

		/// <summary>
		/// Gets the technical name.
		/// This property works only for objects implementing IModelWithOptTechnicalName.
		/// </summary>
		public string GetTechnicalName()
		{
			// Null comes back when the type has no technical name or the model lacks the
			// interface.
			IModelWithOptTechnicalName model = EnsureModel() as IModelWithOptTechnicalName;
			if (HasTechnicalName && model != null)
			{
				return ExtensionMethods.GetResolvedOptTechnicalName(model);
			}
			return null;
		}

		/// <summary>
		/// Sets the technical name.
		/// This property works only for objects implementing IModelWithOptTechnicalName.
		/// </summary>
		/// <param name="aTechnicalName"></param>
		public void SetTechnicalName(string aTechnicalName)
		{
			EnsureModel();
			if (!HasTechnicalName)
			{
				throw new ElravoApiException(ErrorCode.AttributeDoesntExist, "TechnicalName");
			}

			this["TechnicalName"] = aTechnicalName;
		}

		/// <summary>
		/// Gets the localized text.
		/// </summary>
		/// <returns></returns>
		public string GetText()
		{
			if (!HasText)
			{
				return null;
			}

			// The text is localized through GetValue's Text branch. A value that is not a string
			// gives null through the as-cast.
			return this["Text"] as string;
		}

		/// <summary>
		/// Sets text.
		/// </summary>
		/// <param name="aText"></param>
		public void SetText(string aText)
		{
			if (!HasText)
			{
				throw new ElravoApiException(ErrorCode.AttributeDoesntExist, "Text");
			}

			this["Text"] = aText;
		}

		/// <summary>
		/// Gets the external id.
		/// </summary>
		/// <returns></returns>
		public string GetExternalId()
		{
			if (!HasExternalId)
			{
				return null;
			}
			return (string) this["ExternalId"];
		}

		/// <summary>
		/// Sets the external id.
		/// </summary>
		/// <param name="aExternalId"></param>
		public void SetExternalId(string aExternalId)
		{
			if (!HasExternalId)
			{
				throw new ElravoApiException(ErrorCode.AttributeDoesntExist, "ExternalId");
			}
			// Null is stored as an empty string.
			this["ExternalId"] = aExternalId ?? String.Empty;
		}

		/// <summary>
		/// Gets the short id.
		/// </summary>
		/// <returns></returns>
		public int GetShortId()
		{
			if (!HasShortId)
			{
				throw new ElravoApiException(ErrorCode.AttributeDoesntExist, "ShortId");
			}

			// The unboxing cast needs the value to come back as an int, as GetValue's Int branch
			// returns it. Any other type throws InvalidCastException.
			return (int)this["ShortId"];
		}

		/// <summary>
		/// Sets the short id.
		/// </summary>
		/// <param name="aShortId"></param>
		public void SetShortId(int aShortId)
		{
			if (!HasShortId)
			{
				throw new ElravoApiException(ErrorCode.AttributeDoesntExist, "ShortId");
			}

			this["ShortId"] = aShortId;
		}

		/// <summary>
		/// Gets the color.
		/// </summary>
		/// <returns></returns>
		public System.Windows.Media.Color GetColor()
		{
			if (!HasColor)
			{
				throw new ElravoApiException(ErrorCode.AttributeDoesntExist, "Color");
			}

			// GetValue's Color branch returns the WPF colour that is unboxed here.
			return (System.Windows.Media.Color)this["Color"];
		}

		/// <summary>
		/// Sets the color.
		/// </summary>
		/// <param name="aColor"></param>
		public void SetColor(System.Windows.Media.Color aColor)
		{
			if (!HasColor)
			{
				throw new ElravoApiException(ErrorCode.AttributeDoesntExist, "Color");
			}

			this["Color"] = aColor;
		}

        /// <summary>
        /// Gets the preview image.
        /// </summary>
        /// <returns></returns>
        public ObjectProxy GetPreviewImage()
        {
            if (!HasPreviewImage)
            {
                throw new ElravoApiException(ErrorCode.AttributeDoesntExist, "PreviewImageAsset");
            }

            // An unset preview image comes back as null from GetValue's Object branch.
            return (ObjectProxy)this["PreviewImageAsset"];
        }

        /// <summary>
        /// Sets the preview image.
        /// Removes a currently set preview image, if the given image isn't valid.
        /// </summary>
        /// <param name="aPreviewImage">The preview image.</param>
        public void SetPreviewImage(ObjectProxy aPreviewImage)
        {
            if (!HasPreviewImage)
            {
                throw new ElravoApiException(ErrorCode.AttributeDoesntExist, "PreviewImageAsset");
            }

            // Null is allowed and clears the image. A proxy that is not an asset throws
            // InvalidObjectForStrip.
            if (aPreviewImage != null && aPreviewImage.ObjectType != ObjectType.Asset)
            {
                throw new ElravoApiException(ErrorCode.InvalidObjectForStrip);
            }

            this["PreviewImageAsset"] = aPreviewImage;
        }

		/// <summary>
		/// Gets the id of the template of this object (0 if the object is not customizeable).
		/// </summary>
		/// <returns></returns>
		public ulong GetTemplateId()
		{
			BaseModel model = EnsureModel();
			// Objects that cannot be customized report 0 instead of throwing.
			if (!IsCustomizeable)
			{
				return 0;
			}

			// Customizable models must implement IModelWithFeatureStorage for this cast. The id is
			// read from the origin template reference.
			IModelWithFeatureStorage iface = (IModelWithFeatureStorage)model;
			return iface.FeatureStorage.OriginTemplate.Id;
		}

		/// <summary>
		/// Gets the the technical name of the template used to customize this model. Null if CMT is not supported by this object and empty if no template is assigned
		/// </summary>
		/// <returns></returns>
		public string GetTemplateTechnicalName()
		{
			BaseModel model = EnsureModel();
			if (!IsCustomizeable)
			{
				return null;
			}

			IModelWithFeatureStorage oIface = (IModelWithFeatureStorage)model;
			ModelTemplate rTempl = oIface.FeatureStorage.OriginTemplate.Model;
			// Null means the object cannot be customized; an empty string means it can, but the
			// origin reference resolves no template.
			if (rTempl != null)
			{
				return rTempl.TechnicalName;
			}
			return string.Empty;
		}

		/// <summary>
		/// Sets the template with given id for this object.
		/// </summary>
		/// <param name="aId"></param>
		public void SetTemplate(ulong aId)
		{
			// Id 0 removes the template. Any other id must resolve to a template model, otherwise
			// ProxyNotFound is thrown; passing the id of a flow object fails that way.
			if (aId == 0)
			{
				SetTemplate((ModelTemplate)null);
				return;
			}
			ModelTemplate rTmpl = ModelRepository.Instance.GetModel(aId) as ModelTemplate;
			if (rTmpl == null)
			{
				throw new ElravoApiException(ErrorCode.ProxyNotFound);
			}

			SetTemplate(rTmpl);
		}

		/// <summary>
		/// Sets the technical name of the template to be used for this object. If an empty string or null is given, the object is assigned no template.
		/// </summary>
		/// <param name="aTechnicalName"></param>
		public void SetTemplate(string aTechnicalName)
		{
			// Null or empty removes the template. Otherwise ApiHelper looks the template up by its
			// technical name.
			if (string.IsNullOrEmpty(aTechnicalName))
			{
				SetTemplate((ModelTemplate)null);
				return;
			}
			ModelTemplate rTmpl = ApiHelper.FindTemplateByTechName(aTechnicalName);
			if (rTmpl == null)
			{
				throw new ElravoApiException(ErrorCode.ProxyNotFound);
			}

			SetTemplate(rTmpl);
		}

		/// <summary>
		/// Returns the id of the partition to which the object is assigned.
		/// </summary>
		public Guid GetPartitionId()
		{
			BaseModel model = EnsureModel();
			BusinessModel businessModel = model as BusinessModel;
			// Models that are not business models have no partition and report Guid.Empty.
			// HoldsPartition compares these values between child and parent.
			if (businessModel == null)
			{
				return Guid.Empty;
			}
			return ProjPartitionHelper.GetPartitionGuid(businessModel.ProjectPartition);
		}

        #endregion General features

		#region Flows

		/// <summary>Returns the flow position of this object.</summary>
		public Point GetFlowPosition()
		{
			BaseModel model = EnsureModel();
			// Only diagram items have a flow position; anything else throws AttributeDoesntExist.
			IDiagramItem diagramItem = model as IDiagramItem;
			if (diagramItem == null)
			{
				throw new ElravoApiException(ErrorCode.AttributeDoesntExist);
			}

			return diagramItem.Position;
		}

		/// <summary>Sets the flow position of this object.</summary>
		public void SetFlowPosition(Point aPosition)
		{
			SetFlowPosition(aPosition.X, aPosition.Y);
		}

		/// <summary>Sets the flow position of this object.</summary>
		public void SetFlowPosition(double aPosX, double aPosY)
		{
			// Each coordinate is written separately through the indexer and SetValue's checks, so
			// X is already stored when the write of Y is attempted.
			this["PosX"] = aPosX;
			this["PosY"] = aPosY;
		}

		/// <summary>Returns the flow size of this object.</summary>
		public Size GetFlowSize()
		{
			BaseModel model = EnsureModel();
			IDiagramItem diagramItem = model as IDiagramItem;
			if (diagramItem == null)
			{
				throw new ElravoApiException(ErrorCode.AttributeDoesntExist);
			}

			return diagramItem.Size;
		}

		/// <summary>Sets the flow size of this object.</summary>
		public void SetFlowSize(Size aSize)
		{
			SetFlowSize(aSize.Width, aSize.Height);
		}

		/// <summary>Sets the flow size of this object.</summary>
		public void SetFlowSize(double aWidth, double aHeigt)
		{
			// As with the position, the width is stored before the height is written.
			this["Width"] = aWidth;
			this["Height"] = aHeigt;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Determines whether the underlying object has a given property.
		/// </summary>
		/// <param name="aProperty"></param>
		/// <returns></returns>
		public bool HasProperty(string aProperty)
		{
			BaseModel model = EnsureModel();
			// An unknown or unparseable name gives false instead of throwing, but a deleted object
			// still throws ModelNotFound. A known column is then checked against the actual model
			// by the registry.
			FieldDescriptor descriptor = FindColumn(aProperty, false);
			if (descriptor == null)
			{
				return false;
			}

			return ModelTypeRegistry.HasProperty(model, descriptor);
		}

        /// <summary>
        /// Determines the datatype of a property.
        /// </summary>
        /// <param name="aProperty">The name of the property.</param>
        /// <returns></returns>
		public PropertyDataType GetDataType(string aProperty)
		{
			// An unknown name throws ColumnNotFound.
			FieldDescriptor descriptor = FindColumn(aProperty);
			return descriptor.DataType;
		}

        public ObjectPropertyInfo GetPropertyInfo(string aProperty)
        {
            var column = FindColumn(aProperty);
            // The info joins the proxy's type descriptor with the resolved column.
            return new ObjectPropertyInfo(mModelTypeDescriptor, column);
        }

        /// <summary>
		/// Gets the list of property names for this object.
		/// </summary>
		/// <returns></returns>
		public List<string> GetAvailableProperties()
		{
		    return GetAvailableProperties(PropertyFilter.BaseAndCmt);
		}

        public List<string> GetAvailableProperties(PropertyFilter aPropFilter)
        {
            // ensure we still have the model!
            EnsureModel();

            List<string> rResult = new List<string>();

            // The filter is a set of flags: base fields and template fields are added
            // independently, base fields first. Example: BaseAndCmt on a customizable object lists
            // both groups, while on an object that cannot be customized it lists only the base
            // fields.
            if ((aPropFilter & PropertyFilter.Base) != 0)
            {
                ModelTypeRegistry.AddBaseFieldsForModel(mModelTypeDescriptor, rResult, false);
            }

            if ((aPropFilter & PropertyFilter.Cmt) != 0 && mModelTypeDescriptor.IsCustomizeable)
            {
                IModelWithFeatureStorage model = EnsureModel() as IModelWithFeatureStorage;
                ModelTypeRegistry.AddCmtFieldsForModel(model, rResult);
            }

            return rResult;
        }

		#endregion

        #region Object References

        /// <summary>
        /// Gets a string specifying the Object URL of the proxy.
        /// </summary>
        /// <returns></returns>
        public string GetObjectUrl()
        {
            var rModel = EnsureModel();
            return rModel.GetObjectUrl(true);
        }

        /// <summary>
        /// Determines if an object reference with the specified name may be set with the given proxy (which must exist.).
        /// </summary>
        /// <param name="aPropertyName">Name of the property.</param>
        /// <param name="aAttachment">The attachment.</param>
        /// <returns>True, if the proxy may be set into the property. False otherwise.</returns>
        public bool MaySetObjectReference(string aPropertyName, ObjectProxy aAttachment)
        {
            // A read-only object never accepts a reference. After this, the column lookup and both
            // model resolutions can still throw ColumnNotFound or ModelNotFound.
            if (this.IsReadOnly)
            {
                return false;
            }

            FieldDescriptor desc = FindColumn(aPropertyName);

            var model = this.EnsureModel();
            var modelValue = aAttachment.EnsureModel();

            // Template properties accept an object only for the attachment sub type, checked as a
            // slot against the defining trait; other template sub types return false. Built-in
            // properties use the slot rule of their property info, and an unknown name returns
            // false.
            if (desc.IsCustomProperty)
            {
                switch (desc.DataSubType)
                {
                    case PropertyDataSubType.Attachment:
                        {
                            var traitDef = ModelTypeRegistry.FindTrait(model, desc);
                            return ModelTypeRegistry.IsValidCmtSlotObject(new ModelReference<TraitOverride>(traitDef), (BusinessModel)modelValue);
                        }
                }
            }
            else
            {
                var modelType = ModelTypeRegistry.GetOrCreateDescriptor(model.GetType());
                ModelPropertyInfo propInfo;
                if (!modelType.Properties.TryGetValue(desc.FieldName.ToLowerInvariant(), out propInfo))
                {
                    return false;
                }
                return propInfo.IsValidSlotObject((BusinessModel)model, (BusinessModel)modelValue);
            }

            return false;
        }

        /// <summary>
        /// Adds the attachment to the specified attachment strip.
        /// </summary>
        /// <param name="aPropertyName">Name of the property.</param>
        /// <param name="aAttachment">The model.</param>
        public void AddAttachmentToStrip(string aPropertyName, ObjectProxy aAttachment)
        {
            // Appends to the end of the strip; AddElementToList applies the checks.
            var desc = FindColumn(aPropertyName);
            AddElementToList(desc, aAttachment);
        }

        /// <summary>
        /// Determines if the given attachment may be added to the attachment strip under the specified name
        /// </summary>
        /// <param name="aAttachment">The attachment.</param>
        /// <param name="aPropertyName">Name of the property.</param>
        /// <returns></returns>
        public bool MayAddAttachmentToStrip(string aPropertyName, ObjectProxy aAttachment)
        {
            var desc = FindColumn(aPropertyName);
            var model = EnsureModel();

            var list = GetObjectReferenceList(desc, model);

            // Checks the append position, which is the strip's current count or 0 when no list
            // exists, the same index AddAttachmentToStrip would use.
            return MayInsertToList(desc, list, (BusinessModel)model, (BusinessModel)aAttachment.EnsureModel(), list == null ? 0 : list.Count);
        }

        /// <summary>
        /// Removes the specified attachment form the CMT attachment strip with the given name
        /// </summary>
        /// <param name="aPropertyName">Name of the property.</param>
        /// <param name="aAttachment">The attachement.</param>
        public void RemoveAttachmentFromStrip(string aPropertyName, ObjectProxy aAttachment)
        {
            var desc = FindColumn(aPropertyName);
            // Removes the first matching element. No error is raised if the attachment is not in
            // the strip.
            RemoveElementFromList(desc, aAttachment);
        }

        /// <summary>
        /// Removes the attachment from attachment at the given position
        /// </summary>
        /// <param name="aPropertyName">Name of the property.</param>
        /// <param name="aIndex">The index.</param>
        public void RemoveAttachmentFromStripAtIndex(string aPropertyName, int aIndex)
        {
            var desc = FindColumn(aPropertyName);
            // Indices outside 0 to Count-1 throw OutOfRange.
            RemoveElementFromListAtIndex(desc, aIndex);
        }

        /// <summary>
        /// Inserts an attachment into the specified attachment strip.
        /// </summary>
        /// <param name="aPropertyName">Name of the property.</param>
        /// <param name="aAttachment">The attachment.</param>
        /// <param name="aIndex">The index.</param>
        public void InsertAttachmentIntoStrip(string aPropertyName, ObjectProxy aAttachment, int aIndex)
        {
            var desc = FindColumn(aPropertyName);
            // Valid indices run from 0 up to and including the strip's count.
            InsertElementIntoList(desc, aAttachment, aIndex);
        }

        /// <summary>
        /// Determines if the given attachment may be inserted into the attachment strip under the specified name
        /// </summary>
        /// <param name="aPropertyName">Name of the property.</param>
        /// <param name="aAttachment">The attachment.</param>
        /// <param name="aIndex">The index.</param>
        /// <returns></returns>
        public bool MayInsertAttachmentIntoStrip(string aPropertyName, ObjectProxy aAttachment, int aIndex)
        {
            var desc = FindColumn(aPropertyName);
            return MayInsertToList(desc, aAttachment, aIndex);
        }

        /// <summary>
        /// Clears the attachment strip under the specified name
        /// </summary>
        /// <param name="aPropertyName">Name of the property.</param>
        public void ClearStrip(string aPropertyName)
        {
            var desc = FindColumn(aPropertyName);
            // A strip that does not exist yet is left as it is.
            ClearList(desc);
        }

        /// <summary>
        /// Finds the position in the attachment strip of a attachment
        /// </summary>
        /// <param name="aPropertyName">Name of the property.</param>
        /// <param name="aAttachment">The attachment.</param>
        /// <returns>The position in the attachment strip of the attachment or -1 if not found.</returns>
        public int FindIndex(string aPropertyName, ObjectProxy aAttachment)
        {
            var desc = FindColumn(aPropertyName);
            // Returns -1 when the strip does not exist or does not contain the attachment.
            return FindIndex(desc, aAttachment);
        }
        #endregion Object References

        #region Query API

		/// <summary>
		/// Executes a query on this object returning a result set.
		/// </summary>
		/// <param name="aQuery">The query.</param>
		/// <returns></returns>
		public ResultSet RunQuery(string aQuery)
		{
			// The query runs with this proxy as its starting object. A deleted object throws
			// ModelNotFound before the query text is parsed.
			EnsureModel();
			try
			{
				Query query = new Query(aQuery);
				return query.ExecuteReader(this);
			}
			catch (ElravoApiException)
			{
				// API errors keep their own code. A parse error becomes QuerySyntaxError and any
				// other failure becomes QueryFailed, with the original exception attached as the
				// inner exception.
				throw;
			}
			catch (Exception ex)
			{
				if (ex is ParseException)
				{
					throw new ElravoApiException(ErrorCode.QuerySyntaxError, ex);
				}

				throw new ElravoApiException(ErrorCode.QueryFailed, ex);
			}
		}
		#endregion Query API

		#region Expresso API

		/// <summary>
		/// Validates an Expresso script and throws an exception if the script is not valid
		/// </summary>
		/// <param name="aScriptText"></param>
		public void ValidateExpressoScript(string aScriptText)
		{
			// Uses the property named Expression by default.
			ValidateExpressoScript("Expression", aScriptText);
		}

		/// <summary>
		/// Validates an Expresso script in the specified property and throws an exception if the script is not valid
		/// </summary>
		/// <param name="aPropertyName"></param>
		/// <param name="aScriptText"></param>
		public void ValidateExpressoScript(string aPropertyName, string aScriptText)
		{
			ValidateExpressoScript(aPropertyName, aScriptText, true);
		}

		/// <summary>
		/// Validates the Expresso script on this object proxy.
		/// </summary>
		/// <param name="aScriptText">The Expresso script text (write code here)</param>
		/// <returns></returns>
		public bool IsValidExpressoScript(string aScriptText)
		{
			// This variant returns false instead of throwing, but an unknown property name still
			// throws ColumnNotFound from FindColumn.
			return ValidateExpressoScript("Expression", aScriptText, false);
		}

		/// <summary>
		/// Validates an Expresso script in the specified property 
		/// </summary>
		/// <param name="aPropertyName"></param>
		/// <param name="aScriptText"></param>
		/// <returns></returns>
		public bool IsValidExpressoScript(string aPropertyName, string aScriptText)
		{
			return ValidateExpressoScript(aPropertyName, aScriptText, false);
		}

		#endregion

		#endregion
	}
}
