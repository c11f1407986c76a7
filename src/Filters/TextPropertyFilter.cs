/*
 * Decides whether a model object matches one text condition: a relation from CommonFilterRelation
 * applied to CompareText. With a Field set, IsMatch reads that one property, turns multi-language
 * text, a script or any other value into a string and tests it. With no Field, it lazily gathers
 * the object's searchable strings and succeeds on the first one that passes TestString. Initialize
 * must run before matching, since it prepares the regex, the word list, the comparison mode, the
 * language id and the fallback results that TestString and IsMatch read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Elravo.Editor.Scripting;
using Elravo.ModelFramework;
using Elravo.ModelFramework.Localization;
using Elravo.ModelFramework.Scripting;
using Elravo.ModelFramework.Search;
using Elravo.ModelFramework.Utils;
using Elravo.Models.General.ModelCustomization;
using Elravo.Models.General.ModelCustomization.Tools;
using Elravo.Models.Scripting;
using Elravo.Models.Story;
using Elravo.Utils.Manifests;
using Elravo.Utils.StaticUtils;
using Elravo.Wpf.Framework.Controls;

namespace Elravo.Api.Filters
{
    public class TextPropertyFilter : PropertyFilter
    {
        /// <summary>
        /// Compiled pattern for the two regex relations; Initialize sets it to null for every other
        /// relation.
        /// </summary>
        private System.Text.RegularExpressions.Regex mRegEx;
        private StringComparison mComparison;
        /// <summary>
        /// Language id used when reading multi-language text; Initialize sets it to the
        /// unlocalized-string id.
        /// </summary>
        private int mLangId;
        /// <summary>
        /// Search words split from CompareText at spaces, filled in Initialize only for the three
        /// word-list relations.
        /// </summary>
        private string[] mWords;
        /// <summary>
        /// Result IsMatch falls back to in full-text mode when no string passed TestString or the
        /// scan threw; Initialize makes it true only for the six negated relations.
        /// </summary>
        private bool mTerminalResult;
        /// <summary>
        /// Result for a field filter whose CompareText is null: true only for Equal, so Equal with
        /// no text matches a property that is null.
        /// </summary>
        private bool mNullResult;

        public bool IsCaseSensitive { get; set; }
        public string CompareText { get; set; }
        public CultureInfo DefaultCulture { get; set; }

        public override EvaluationCostClass CostClass
        {
            // Without a Field, all of the object's strings are scanned, so the filter reports the
            // Strings cost class instead of Properties.
            get
            {
                if (Field == null)
                    return EvaluationCostClass.Strings;
                else
                    return EvaluationCostClass.Properties;
            }
        }

        public TextPropertyFilter()
        {
            mCostClass = EvaluationCostClass.Properties;
        }

        protected bool TestString(string aValue, CultureInfo aCulture)
        {
            // IsMatch always passes a null culture, so DefaultCulture, which Initialize fills when
            // unset, is what is normally used.
            aCulture = aCulture ?? DefaultCulture;
            switch (Relation)
            {
                // Unary operators
                case CommonFilterRelation.IsSet:
                    // IsSet and IsNotSet ignore CompareText and treat null and the empty string
                    // alike as unset.
                    return !string.IsNullOrEmpty(aValue);
                case CommonFilterRelation.IsNotSet:
                    return string.IsNullOrEmpty(aValue);
                // The ordered relations compare with the culture's collation, ignoring case unless
                // IsCaseSensitive. For example, Less with "apple" against "Banana" and case
                // ignored gives a negative result, so it is true.
                case CommonFilterRelation.Equal:
                    {
                        return string.Compare(aValue, CompareText, !IsCaseSensitive, aCulture) == 0;
                    }
                case CommonFilterRelation.NotEqual:
                    {
                        return string.Compare(aValue, CompareText, !IsCaseSensitive, aCulture) != 0;
                    }
                case CommonFilterRelation.Greater:
                    {
                        return string.Compare(aValue, CompareText, !IsCaseSensitive, aCulture) > 0;
                    }
                case CommonFilterRelation.LessOrEqual:
                    {
                        return string.Compare(aValue, CompareText, !IsCaseSensitive, aCulture) <= 0;
                    }
                case CommonFilterRelation.Less:
                    {
                        return string.Compare(aValue, CompareText, !IsCaseSensitive, aCulture) < 0;
                    }
                case CommonFilterRelation.GreaterOrEqual:
                    {
                        return string.Compare(aValue, CompareText, !IsCaseSensitive, aCulture) >= 0;
                    }
                // Contains and DoesNotContain use mComparison, which is based on the current culture
                // rather than on aCulture.
                case CommonFilterRelation.Contains:
                    {
                        if (aValue == null)
                            return false;
                        return aValue.IndexOf(CompareText, mComparison) >= 0;
                    }
                case CommonFilterRelation.DoesNotContain:
                    {
                        if (aValue == null)
                            return true;
                        return aValue.IndexOf(CompareText, mComparison) < 0;
                    }
                case CommonFilterRelation.BeginsWith:
                    {
                        if (aValue == null)
                            return false;
                        return aValue.StartsWith(CompareText, !IsCaseSensitive, aCulture);
                    }
                case CommonFilterRelation.DoesNotBeginWith:
                    {
                        if (aValue == null)
                            return true;
                        return !aValue.StartsWith(CompareText, !IsCaseSensitive, aCulture);
                    }
                case CommonFilterRelation.EndsWith:
                    {
                        if (aValue == null)
                            return false;
                        return aValue.EndsWith(CompareText, !IsCaseSensitive, aCulture);
                    }
                case CommonFilterRelation.DoesNotEndWith:
                    {
                        if (aValue == null)
                            return true;
                        return !aValue.EndsWith(CompareText, !IsCaseSensitive, aCulture);
                    }
                // mRegEx is null when Initialize did not build it, so without a pattern MatchRegex
                // fails and DoesNotMatchRegex succeeds.
                case CommonFilterRelation.MatchRegex:
                    {
                        if (aValue == null || mRegEx == null)
                            return false;

                        return mRegEx.IsMatch(aValue);
                    }
                case CommonFilterRelation.DoesNotMatchRegex:
                    {
                        if (aValue == null || mRegEx == null)
                            return true;

                        return !mRegEx.IsMatch(aValue);
                    }
                // Example: words ["red", "blue"], value "Blue door", case ignored: ContainsAll
                // fails on "red", ContainsAny succeeds on "blue", and ContainsNonOf fails. With an
                // empty word list, ContainsAll and ContainsNonOf give true and ContainsAny gives
                // false.
                case CommonFilterRelation.ContainsAll:
                    {
                        if (aValue == null)
                            return false;

                        foreach (string word in mWords)
                        {
                            if (aValue.IndexOf(word, mComparison) < 0)
                                return false;
                        }

                        return true;
                    }
                case CommonFilterRelation.ContainsAny:
                    {
                        if (aValue == null)
                            return false;

                        foreach (string word in mWords)
                        {
                            if (aValue.IndexOf(word, mComparison) >= 0)
                                return true;
                        }

                        return false;
                    }
                case CommonFilterRelation.ContainsNonOf:
                    {
                        if (aValue == null)
                            return true;

                        foreach (string word in mWords)
                        {
                            if (aValue.IndexOf(word, mComparison) >= 0)
                                return false;
                        }

                        return true;
                    }

                // Any relation not handled above, including an unset one, raises an exception
                // rather than returning a result.
                default:
                    throw new Exception("Unknown or unset filter relation");
            }
        }

        /// <summary>
        /// Rebuilds every cached field from the current Relation, CompareText and IsCaseSensitive,
        /// so changing any of them later needs another call before matching.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            if (Relation == CommonFilterRelation.DoesNotMatchRegex ||
                    Relation == CommonFilterRelation.MatchRegex)
            {
                // Singleline lets '.' match line breaks, so a pattern can span multi-line texts.
                RegexOptions lRegExOptions = RegexOptions.Singleline;

                if (!IsCaseSensitive)
                    lRegExOptions |= RegexOptions.IgnoreCase;

                // An invalid pattern throws here; ValidateParams reports the same case as false
                // instead.
                mRegEx = new Regex(CompareText, lRegExOptions);
            }
            else
            {
                mRegEx = null;
            }

            if (DefaultCulture == null)
                DefaultCulture = ApplicationManifest.Instance.TextRepository.CurrentCulture;

            // Used by the Contains family in TestString.
            mComparison = IsCaseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase;

            if (Relation == CommonFilterRelation.ContainsAny ||
                    Relation == CommonFilterRelation.ContainsAll ||
                    Relation == CommonFilterRelation.ContainsNonOf)
                mWords = StringUtils.SplitAndTrim(CompareText, " ", TrimmingType.Space, CleanupType.Empty);

            mLangId = CommonConsts.sUnlocalizedStringLanguageId;

            // Only the negated relations fall back to true when a full-text scan finds no passing
            // string.
            mTerminalResult = Relation == CommonFilterRelation.DoesNotContain ||
                                                Relation == CommonFilterRelation.ContainsNonOf ||
                                                Relation == CommonFilterRelation.DoesNotMatchRegex ||
                                                Relation == CommonFilterRelation.DoesNotBeginWith ||
                                                Relation == CommonFilterRelation.DoesNotEndWith ||
                                                Relation == CommonFilterRelation.NotEqual;
            mNullResult = Relation == CommonFilterRelation.Equal;
        }

        /// <summary>
        /// Besides the base checks, rejects a regex relation whose CompareText is not a valid
        /// pattern by trying to compile it.
        /// </summary>
        public override bool ValidateParams()
        {
            if (!base.ValidateParams())
                return false;

            if (Relation == CommonFilterRelation.MatchRegex ||
                    Relation == CommonFilterRelation.DoesNotMatchRegex)
            {
                RegexOptions lRegExOptions = RegexOptions.Singleline;

                if (!IsCaseSensitive)
                    lRegExOptions |= RegexOptions.IgnoreCase;

                try
                {
                    mRegEx = new Regex(CompareText, lRegExOptions);
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Copies the pins into a new list from last to first, skipping any entry whose read
        /// throws, so the lazy loops in GetPinValues walk a separate list.
        /// </summary>
        List<Pin> GetPins(CustodianObservableList<Pin> aPinList)
        {
            var lPins = new List<Pin>(aPinList.Count);
            for (int i = aPinList.Count - 1; i >= 0; i--)
            {
                try
                {
                    lPins.Add(aPinList[i]);
                }
                catch { }
            }

            return lPins;
        }

        /// <summary>
        /// Lazily yields, as strings, the user's value of each ready trait of each ready feature in
        /// the model's origin template, walking both lists from last to first; without a template
        /// it yields nothing.
        /// </summary>
        IEnumerable<string> GetFeatureValues(IModelWithFeatureStorage aModel)
        {
            TraitManager lTraitManager = TraitManager.Instance;
            ModelTemplate lTemplate = aModel.FeatureStorage.OriginTemplate.Model;
            if (lTemplate != null)
            {
                for (int i = lTemplate.Features.Count - 1; i >= 0; --i)
                {
                    FeatureOverride lFeature = lTemplate.Features[i];
                    if (!lTraitManager.IsFeatureReady(lFeature))
                        continue;

                    for (int j = lFeature.Traits.Count - 1; j >= 0; --j)
                    {
                        var lBaseTrait = lFeature.Traits[j].BaseTrait.Model;
                        if (!lTraitManager.IsTraitReady(lBaseTrait))
                            continue;

                        yield return(lTraitManager.GetUserTraitValueAsString(aModel, new ModelReference<TraitOverride>(lBaseTrait.Id)));
                    }
                }
            }
        }

        public override bool IsMatch(BaseModel aCandidate)
        {
            // Full-text mode. Strings arrive one at a time, so the first passing string ends the
            // scan and later pin, feature and namespace strings are never built.
            if (Field == null)
            {
                try
                {
                    foreach (string lValue in GetAllModelStrings(aCandidate))
                    {
                        if (TestString(lValue, null))
                            return true;
                    }
                }
                catch
                {
                }

                // Reached when no string passed or when reading the strings threw; the result then
                // depends only on the relation.
                return mTerminalResult;
            }

            object lPropValue = ModelTypeRegistry.GetModelValue(aCandidate, Field);
            // A null CompareText matches only when the property is null and the relation is Equal.
            if (CompareText == null)
                return (lPropValue == null) && mNullResult;

            // With text to compare, a null property fails under every relation, including IsNotSet
            // and the negated ones.
            if (lPropValue == null)
                return false;

            // Multi-language text is read in mLangId, a script expression is turned into its
            // design form, and any other value uses ToString.
            ScriptTraitExpression lScript = lPropValue as ScriptTraitExpression;
            ElravoMultiLanguageText lText = lPropValue as ElravoMultiLanguageText;
            return TestString(lText != null ? lText.GetString(mLangId) : (lScript != null ? ScriptingManager.Instance.ConvertScriptToDesignForm(lScript) :
                   lPropValue.ToString()), null);
        }

        /// <summary>
        /// Yields the design-form script text of the input pins, then of the output pins, each
        /// taken from a copy made by GetPins.
        /// </summary>
        IEnumerable<string> GetPinValues(ConnectableModel aModel)
        {
            if (aModel.InputPins != null && aModel.InputPins.Count > 0)
            {
                foreach (Pin lPin in GetPins(aModel.InputPins))
                {
                    yield return (ScriptingManager.Instance.ConvertScriptToDesignForm(lPin));
                }
            }

            if (aModel.OutputPins != null && aModel.OutputPins.Count > 0)
            {
                foreach (Pin lPin in GetPins(aModel.OutputPins))
                {
                    yield return (ScriptingManager.Instance.ConvertScriptToDesignForm(lPin));
                }
            }
        }

        /// <summary>
        /// Yields in this order: display name, diagram text, technical name, dialogue stage
        /// directions and preview text, pin scripts, feature values, then namespace scripting name
        /// and text. Each of these is yielded only for objects of the matching kind.
        /// </summary>
        IEnumerable<string> GetAllModelStrings(BaseModel aCandidate)
        {
            yield return (aCandidate.GetLocalizedDisplayname());

            IDiagramItem lItem = aCandidate as IDiagramItem;
            if (lItem != null)
                yield return (lItem.Text.GetPlain(Int32.MaxValue));

            if (aCandidate.HasOptTechnicalName())
                yield return (aCandidate.GetResolvedOptTechnicalName());

            DialogFragment lDialogFragment = aCandidate as DialogFragment;
            if (lDialogFragment != null)
            {
                yield return (lDialogFragment.StageDirections);
                yield return (lDialogFragment.PreviewText);
            }

            ConnectableModel lConnectable = aCandidate as ConnectableModel;
            if (lConnectable != null)
            {
                foreach (string lPinText in GetPinValues(lConnectable))
                {
                    yield return (lPinText);
                }
            }

            var lModelWithFeatures = aCandidate as IModelWithFeatureStorage;
            if (lModelWithFeatures != null)
            {
                foreach (string lFeatureValue in GetFeatureValues(lModelWithFeatures))
                {
                    yield return (lFeatureValue);
                }
            }

            var lNamespace = aCandidate as INamespace;
            if (lNamespace != null)
            {
                yield return (lNamespace.ScriptingName);
                yield return (lNamespace.Text);
            }
        }
    }
}
