// Stand-in for the host editor's object model beyond the framework core: diagram items,
// story and world objects, scripting, localisation and the multi-user connection. Only the
// members that Elravo.Api calls, each doing the plain work its name says.
namespace Elravo.ModelFramework
{
	using Elravo.Wpf.Framework.Controls;

	public interface ICBackgroundColor
	{
		Types.Color BackgroundColor { get; set; }
	}

	/// <summary>
	/// A connectable object drawn in a flow diagram.
	/// </summary>
	public abstract class DiagramItem : ConnectableModel, IDiagramItem, ICBackgroundColor
	{
		public System.Windows.Point Position { get; set; }
		public System.Windows.Size Size { get; set; } = new System.Windows.Size(200, 100);
		public double ZIndex { get; set; }
		public string Text { get; set; } = string.Empty;
		public Types.Color BackgroundColor { get; set; }
	}
}

namespace Elravo.ModelFramework.Types
{
	public static class ColorTools
	{
		/// <summary>The colour as 0xAARRGGBB.</summary>
		public static uint ToUInt(System.Windows.Media.Color aColor)
		{
			return ((uint)aColor.A << 24) | ((uint)aColor.R << 16) | ((uint)aColor.G << 8) | aColor.B;
		}
	}
}

namespace Elravo.ModelFramework.Localization
{
	using System.Collections.Generic;

	/// <summary>
	/// A text held in several languages; language 0 is the unlocalised text.
	/// </summary>
	public class ElravoMultiLanguageText
	{
		private readonly Dictionary<int, string> mTexts = new Dictionary<int, string>();

		public ElravoMultiLanguageText(string aText)
		{
			mTexts[CommonConsts.sUnlocalizedStringLanguageId] = aText;
		}

		/// <summary>The text in the language, else the unlocalised text.</summary>
		public string GetString(int aLanguageId)
		{
			string text;
			return mTexts.TryGetValue(aLanguageId, out text) ? text : mTexts[CommonConsts.sUnlocalizedStringLanguageId];
		}

		public override string ToString()
		{
			return GetString(CommonConsts.sUnlocalizedStringLanguageId);
		}
	}

	public class LocalizationHelper
	{
		public static LocalizationHelper Instance { get; } = new LocalizationHelper();

		public int CurrentLanguageId { get; set; } = CommonConsts.sUnlocalizedStringLanguageId;

		public string GetText(ElravoMultiLanguageText aText)
		{
			return aText.GetString(CurrentLanguageId);
		}
	}
}

namespace Elravo.ModelFramework.Scripting
{
	/// <summary>A script held by a trait or model, in its stored form.</summary>
	public class ScriptTraitExpression
	{
		public ScriptTraitExpression(string aScript)
		{
			Script = aScript;
		}

		public string Script { get; private set; }

		public override string ToString()
		{
			return Script;
		}
	}

	public interface IModelWithExpression
	{
		ScriptTraitExpression Expression { get; set; }
	}
}

namespace Elravo.Editor.Scripting
{
	using Elravo.ModelFramework;
	using Elravo.ModelFramework.Scripting;
	using Elravo.Models.General.ModelCustomization;

	public enum ScriptExpressionTypes
	{
		Condition,
		Instruction
	}

	public class ScriptingErrorInfo
	{
		public static readonly ScriptingErrorInfo NoError = new ScriptingErrorInfo(null);

		public ScriptingErrorInfo(string aErrorMessage)
		{
			ErrorMessage = aErrorMessage;
		}

		public string ErrorMessage { get; private set; }
	}

	/// <summary>
	/// The host's script support. The stand-in stores scripts as they are written and checks
	/// only that brackets and string quotes are balanced.
	/// </summary>
	public class ScriptingManager
	{
		public static ScriptingManager Instance { get; } = new ScriptingManager();

		public bool UseBuiltInScriptSupport { get; set; } = true;

		public string ConvertScriptToDesignForm(ScriptTraitExpression aScript)
		{
			return aScript.Script;
		}

		public string ConvertScriptToDesignForm(Pin aPin)
		{
			return aPin.Text;
		}

		public void StoreScript(IModelWithExpression aModel, string aScript)
		{
			aModel.Expression = new ScriptTraitExpression(aScript);
		}

		/// <summary>Scripts of input pins and traits are conditions, the rest instructions.</summary>
		public ScriptExpressionTypes GetTypeFromUsage(IModelWithExpression aModel)
		{
			var pin = aModel as Pin;
			return pin != null && pin.PinType == PinType.Input ? ScriptExpressionTypes.Condition : ScriptExpressionTypes.Instruction;
		}

		public ScriptExpressionTypes GetTypeFromUsage(TraitOverride aTrait, FeatureStorage aStorage)
		{
			return ScriptExpressionTypes.Condition;
		}

		public ScriptingErrorInfo GetFirstScriptingErrorOn(string aScript, ScriptExpressionTypes aType, bool aStopAtFirst)
		{
			int depth = 0;
			bool inString = false;
			foreach (char c in aScript ?? string.Empty)
			{
				if (c == '"')
					inString = !inString;
				else if (!inString && c == '(')
					depth++;
				else if (!inString && c == ')' && --depth < 0)
					return new ScriptingErrorInfo("Unexpected ')'.");
			}
			if (inString)
				return new ScriptingErrorInfo("Unterminated string.");
			if (depth > 0)
				return new ScriptingErrorInfo("Missing ')'.");
			return ScriptingErrorInfo.NoError;
		}
	}
}

namespace Elravo.Wpf.Framework.Controls
{
	using System.Text.RegularExpressions;

	public interface IDiagramItem
	{
		System.Windows.Point Position { get; set; }
		System.Windows.Size Size { get; set; }
		double ZIndex { get; set; }
		/// <summary>The preview text, in markup.</summary>
		string Text { get; set; }
	}

	/// <summary>
	/// Rich-text markup: BB code such as [b]..[/b] or [size=11]..[/size] becomes tags such as
	/// &lt;b&gt;..&lt;/b&gt; or &lt;size value="11"&gt;..&lt;/size&gt;.
	/// </summary>
	public static class RTBMarkupUtils
	{
		public static string BBToMarkup(string aBBCode, bool aStrict, bool aEscape)
		{
			string text = aEscape ? aBBCode.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") : aBBCode;
			text = Regex.Replace(text, @"\[(\w+)=([^\]]*)\]", "<$1 value=\"$2\">");
			return Regex.Replace(text, @"\[(/?\w+)\]", "<$1>");
		}

		/// <summary>The markup's plain text, cut to at most aMaxLength characters.</summary>
		public static string GetPlain(this string aMarkup, int aMaxLength)
		{
			string plain = Regex.Replace(aMarkup ?? string.Empty, "<[^>]*>", string.Empty)
				.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&");
			return plain.Length > aMaxLength ? plain.Substring(0, aMaxLength) : plain;
		}
	}
}

namespace Elravo.Models.General
{
	using Elravo.ModelFramework;

	/// <summary>The root of the project tree.</summary>
	public class Project : HierarchicalModel
	{
	}
}

namespace Elravo.Models.General.Filters
{
	using System;
	using System.Linq;
	using Elravo.ModelFramework;
	using Elravo.ModelFramework.Search;

	[Flags]
	public enum SearchConflictsIn
	{
		References = 1,
		FeatureValues = 2,
		TechnicalNames = 4,
		Asset = 8,
		All = References | FeatureValues | TechnicalNames | Asset
	}

	/// <summary>
	/// Finds objects in conflict: a technical name that another object also has, or an
	/// attachment whose object is gone. The stand-in has no feature-value or asset conflicts.
	/// </summary>
	public class FindConflictsFilter : FilterBase
	{
		public SearchConflictsIn SearchIn { get; set; }

		public override bool IsMatch(BaseModel aModel)
		{
			var model = aModel as HierarchicalModel;
			if (model == null)
				return false;
			if ((SearchIn & SearchConflictsIn.TechnicalNames) != 0 && !string.IsNullOrEmpty(model.TechnicalName)
				&& ModelRepository.Instance.GetModelsByTechnicalName(model.TechnicalName).Count() > 1)
				return true;
			return (SearchIn & SearchConflictsIn.References) != 0
				&& model.Attachments.Any(d => ModelRepository.Instance.GetModel(d.CurrentModel.Id) == null);
		}
	}
}

namespace Elravo.Models.Tools
{
	using Elravo.ModelFramework;

	public static class DiagramItemTools
	{
		/// <summary>The smallest width an item may have.</summary>
		public static double GetMinWidth(BusinessModel aModel)
		{
			return 50;
		}

		/// <summary>The smallest height: room for the larger of its pin lists.</summary>
		public static double GetMinHeight(BusinessModel aModel)
		{
			var connectable = aModel as ConnectableModel;
			int pins = connectable == null ? 0 : System.Math.Max(connectable.InputPins.Count, connectable.OutputPins.Count);
			return 40 + 20 * pins;
		}
	}
}

namespace Elravo.Models.Story
{
	using Elravo.ModelFramework;

	public class FlowFragment : DiagramItem
	{
		public double AttachmentsStripSplitHeight { get; set; }
	}

	public class Dialog : DiagramItem
	{
		public double AttachmentsStripSplitHeight { get; set; }
	}

	public class DialogFragment : DiagramItem
	{
		public string StageDirections { get; set; }
		public string PreviewText { get; set; }
	}
}

namespace Elravo.Models.Notes.Tools
{
	using Elravo.ModelFramework;

	public static class DocumentHelper
	{
		/// <summary>The place of the object in its document: its index among its siblings.</summary>
		public static long GetOrderingFor(HierarchicalModel aModel)
		{
			return aModel.Parent == null ? 0 : aModel.Parent.Children.IndexOf(aModel);
		}
	}
}

namespace Elravo.Models.Worlds
{
	public interface IWorldsItem
	{
		double ZIndex { get; }
	}

	/// <summary>A shape on a map, with the pivot where its display name is drawn.</summary>
	public interface ICShape : IWorldsItem
	{
		bool AutoPivot { get; set; }
		double PivotX { get; set; }
		double PivotY { get; set; }
		System.Windows.Point[] Points { get; }
	}
}

namespace Elravo.Models.Worlds.Tools
{
	using System.Linq;
	using System.Windows;

	public static class LocationHelper
	{
		/// <summary>The centre of the shape's bounding box.</summary>
		public static Point CalculateDisplayNamePivot(ICShape aShape)
		{
			if (aShape.Points == null || aShape.Points.Length == 0)
				return new Point(0, 0);
			return new Point((aShape.Points.Min(p => p.X) + aShape.Points.Max(p => p.X)) / 2,
				(aShape.Points.Min(p => p.Y) + aShape.Points.Max(p => p.Y)) / 2);
		}

		/// <summary>Orders by z-index; an item that is not a worlds item comes first.</summary>
		public static int CompareLocationItemsZIndex(IWorldsItem aLeft, IWorldsItem aRight)
		{
			return (aLeft == null ? double.MinValue : aLeft.ZIndex).CompareTo(aRight == null ? double.MinValue : aRight.ZIndex);
		}
	}
}

namespace Elravo.Models.Scripting
{
	using System.Collections.Generic;
	using System.Linq;
	using Elravo.ModelFramework;

	public enum VariableType
	{
		Boolean,
		Int,
		String
	}

	public interface INamespace
	{
		string ScriptingName { get; }
		string Text { get; }
	}

	/// <summary>A global script variable.</summary>
	public class Variable : HierarchicalModel
	{
		public VariableType DataType { get; set; }
		public object DefaultValue { get; set; }
	}

	/// <summary>A set of global script variables.</summary>
	public class Namespace : HierarchicalModel, INamespace
	{
		public string ScriptingName { get; set; }
		public string Text { get; set; }
		public IEnumerable<Variable> Variables { get { return Children.OfType<Variable>(); } }
	}
}

namespace Elravo.Server.Client
{
	using System;
	using System.Collections.Generic;
	using Elravo.ModelFramework;
	using Elravo.ModelFramework.Locking;
	using Elravo.ModelFramework.Search;

	public enum AwsMode
	{
		SingleUser,
		MultiUser
	}

	/// <summary>
	/// The connection to the multi-user server. The stand-in connects to nothing: a project is
	/// single-user unless the host sets the mode.
	/// </summary>
	public class AwsConnector
	{
		public static AwsConnector Instance { get; } = new AwsConnector();

		public AwsMode Mode { get; set; } = AwsMode.SingleUser;
	}

	/// <summary>
	/// Matches objects by the user that claims them, as the LockManager records it.
	/// </summary>
	public class ClaimedByFilter : FilterBase
	{
		public enum CheckType
		{
			IsMe,
			IsNotMe,
			AnyOne,
			NoOne,
			AnyOf,
			NoneOf
		}

		public CheckType Relation { get; set; }
		public List<string> LockerNames { get; } = new List<string>();
		public List<Guid> LockerGuids { get; } = new List<Guid>();

		public override bool IsMatch(BaseModel aModel)
		{
			var model = aModel as BusinessModel;
			Tuple<string, Guid> claim = model == null ? null : LockManager.Instance.GetClaim(model);
			bool isMe = claim != null && claim.Item2 == LockManager.Instance.UserGuid;
			bool listed = claim != null && (LockerNames.Contains(claim.Item1) || LockerGuids.Contains(claim.Item2));
			switch (Relation)
			{
				case CheckType.IsMe: return isMe;
				case CheckType.IsNotMe: return !isMe;
				case CheckType.AnyOne: return claim != null;
				case CheckType.NoOne: return claim == null;
				case CheckType.AnyOf: return listed;
				default: return !listed;
			}
		}
	}
}
