/*
 * Static setters with an (object model, object value) signature write converted values into
 * variables, expression scripts and diagram items. The variable and expression setters throw
 * ElravoApiException with InternalError when the target has the wrong type. The diagram setters
 * return silently for anything that is not an IDiagramItem. Position, z-index and size setters
 * call ApiHelper.EnsureParentClaimed before changing the item, and the size setters clamp the new
 * value into the item's allowed range. The markup setters write IDiagramItem.Text, either as given
 * or after converting BB code.
 */
using System;

using Elravo.ModelFramework;
using Elravo.ModelFramework.Types;
using Elravo.Models.Scripting;
using Elravo.Utils.Localization;
using Elravo.Wpf.Framework.Controls;

namespace Elravo.Api
{
	/// <summary>
	/// This class contains all special property setter
	/// or setter that access a special property.
	/// </summary>
	public static class CustomModelSetter
	{
		/// <summary>
		/// Special setter for settings the variable value as
		/// bool value, performing necessary conversion.
		/// </summary>
		/// <param name="aObject">The object to set the value to.</param>
		/// <param name="aValue">The new value</param>
		public static void SetVariableValueAsBool(object aObject, object aValue)
		{
			// The type check runs before any conversion, so a wrong target is reported as
			// InternalError even when the value itself would convert.
			var varIns = aObject as Variable;
			if( varIns == null )
			{
				throw new ElravoApiException(ErrorCode.InternalError);
			}

			bool newValue;
			// Conversion happens before DataType or DefaultValue is touched, so a failed
			// conversion leaves the variable unchanged. Convert.ToBoolean turns 0 into false and
			// any other number into true; a string such as "maybe" throws FormatException, which
			// is wrapped as CouldNotConvertValue with the original as inner exception.
			try
			{
				newValue = Convert.ToBoolean(aValue);
			}
			catch( Exception e )
			{
				throw new ElravoApiException(ErrorCode.CouldNotConvertValue, e);
			}

			varIns.DataType = VariableType.Boolean;
			varIns.DefaultValue = newValue;
		}

		/// <summary>
		/// Special setter for setting the variable value as
		/// integer value, performing necessary conversion.
		/// </summary>
		/// <param name="aObject">The object to set the value to.</param>
		/// <param name="aValue">The new value</param>
		public static void SetVariableValueAsNumber(object aObject, object aValue)
		{
			var varIns = aObject as Variable;
			if( varIns == null )
			{
				throw new ElravoApiException(ErrorCode.InternalError);
			}

			double newValue;
			try
			{
				// Any convertible input is read as a double with the current culture, e.g. "3.5"
				// gives 3.5 where '.' is the decimal separator. The double is stored as the
				// default value while the data type is set to VariableType.Int.
				newValue = Convert.ToDouble(aValue);
			}
			catch( Exception e )
			{
				throw new ElravoApiException(ErrorCode.CouldNotConvertValue, e);
			}

			varIns.DataType = VariableType.Int;
			varIns.DefaultValue = newValue;
		}

		/// <summary>
		/// Special setter for assigning expressions to models
		/// </summary>
		/// <param name="aObject"></param>
		/// <param name="aValue"></param>
		public static void SetExpression(object aObject, object aValue)
		{
			var sourceIns = aObject as ModelFramework.Scripting.IModelWithExpression;
			if (sourceIns == null)
			{
				throw new ElravoApiException(ErrorCode.InternalError);
			}

			// The value's string form is handed to the ScriptingManager singleton, which stores it
			// for the model; no conversion happens in this setter.
			var script = aValue.ToString();
			Editor.Scripting.ScriptingManager.Instance.StoreScript(sourceIns, script);
		}

		/// <summary>
		/// Special setter for setting the x position of an object.
		/// </summary>
		/// <param name="aModel"></param>
		/// <param name="aValue"></param>
		public static void SetPosX(object aModel, object aValue)
		{
			var diCast = aModel as IDiagramItem;
			if (diCast == null)
			{
				return;
			}

			ApiHelper.EnsureParentClaimed(aModel as BaseModel);
			diCast.Position = new System.Windows.Point(Convert.ToDouble(aValue), diCast.Position.Y);
		}

		/// <summary>
		/// Special setter for setting the y position of an object.
		/// </summary>
		/// <param name="aModel"></param>
		/// <param name="aValue"></param>
		public static void SetPosY(object aModel, object aValue)
		{
			var diCast = aModel as IDiagramItem;
			if (diCast == null)
			{
				return;
			}

			// Mirrors SetPosX: the claim comes first, and only the current X is kept.
			ApiHelper.EnsureParentClaimed(aModel as BaseModel);
			diCast.Position = new System.Windows.Point(diCast.Position.X, Convert.ToDouble(aValue));
		}

		/// <summary>
		/// Special setter for setting the z-index of an object.
		/// </summary>
		/// <param name="aModel"></param>
		/// <param name="aValue"></param>
		public static void SetZIndex(object aModel, object aValue)
		{
			var diCast = aModel as IDiagramItem;
			if (diCast == null)
			{
				return;
			}

			// ZIndex is converted to double like the position values, and conversion errors also
			// propagate unwrapped.
			ApiHelper.EnsureParentClaimed(aModel as BaseModel);
			diCast.ZIndex = Convert.ToDouble(aValue);
		}

		/// <summary>
		/// Special setter for setting the width of an object.
		/// </summary>
		/// <param name="aModel"></param>
		/// <param name="aValue"></param>
		public static void SetWidth(object aModel, object aValue)
		{
			var diCast = aModel as IDiagramItem;
			if (diCast == null)
			{
				return;
			}

			BusinessModel bmCast = aModel as BusinessModel;
			ApiHelper.EnsureParentClaimed(bmCast);
			double width = Convert.ToDouble(aValue);

			// Clamps to the maximum first and to the model's minimum last, so the minimum wins if
			// it is larger. With a maximum of 2000 and a minimum of 100, 5000 becomes 2000 and 40
			// becomes 100.
			width = Math.Max(Math.Min(width, CommonConsts.MaximumSize.Width), Models.Tools.DiagramItemTools.GetMinWidth(bmCast));

			diCast.Size = new System.Windows.Size(width, diCast.Size.Height);
		}

		/// <summary>
		/// Special setter for setting the height of an object.
		/// </summary>
		/// <param name="aModel"></param>
		/// <param name="aValue"></param>
		public static void SetHeight(object aModel, object aValue)
		{
			var diCast = aModel as IDiagramItem;
			if (diCast == null)
			{
				return;
			}

			BusinessModel bmCast = aModel as BusinessModel;
			ApiHelper.EnsureParentClaimed(bmCast);
			double height = Convert.ToDouble(aValue);

			// Same clamping as SetWidth, using MaximumSize.Height and the model's minimum height.
			height = Math.Max(Math.Min(height, CommonConsts.MaximumSize.Height), Models.Tools.DiagramItemTools.GetMinHeight(bmCast));

			diCast.Size = new System.Windows.Size(diCast.Size.Width, height);

            // Dialog and FlowFragment items keep their AttachmentsStripSplitHeight no greater than
            // the new height minus 70. A height of 200 caps it at 130, while a smaller split
            // height is left alone.
            Models.Story.Dialog dialogCast = aModel as Models.Story.Dialog;
            if (dialogCast != null)
            {
                if (dialogCast.AttachmentsStripSplitHeight > height - 70d)
                {
                    dialogCast.AttachmentsStripSplitHeight = height - 70d;
                }
            }
            Models.Story.FlowFragment fragmentCast = aModel as Models.Story.FlowFragment;
            if (fragmentCast != null)
            {
                if (fragmentCast.AttachmentsStripSplitHeight > height - 70d)
                {
                    fragmentCast.AttachmentsStripSplitHeight = height - 70d;
                }
            }
		}

		/// <summary>
		/// Special setter for setting the markup text of the object.
		/// 
		/// This text is displayed as Preview text in the editor.
		/// </summary>
		/// <param name="aModel"></param>
		/// <param name="aValue"></param>
		public static void SetMarkupText(object aModel, object aValue)
		{
			var asDiagramItem = aModel as IDiagramItem;
			if (asDiagramItem == null)
			{
				return;
			}

			// A null value clears the preview text instead of writing "null".
			asDiagramItem.Text = (aValue != null) ? aValue.ToString() : string.Empty;
		}

		/// <summary>
		/// Special setter for setting the fill color of an object.
		/// </summary>
		/// <param name="aModel"></param>
		/// <param name="aValue"></param>
		public static void SetFillColor(object aModel, object aValue)
		{
			// Only the IDiagramItem check guards this setter; the item is then cast directly to
			// ICBackgroundColor and the value directly to Color.
			var diCast = aModel as IDiagramItem;
			if (diCast == null)
			{
				return;
			}

			((ICBackgroundColor)diCast).BackgroundColor = (Color)aValue;
		}

		/// <summary>
		/// Special setter for setting the BBMarkup text that is shown as preview text
		/// in the editor. The conversion will be performed on the fly.
		/// 
		/// The text will also be wrapped in a [size=xx] if not set already.
		/// 
		/// In case the text does not contain valid BBMarkup, the error will be
		/// logged.
		/// </summary>
		/// <param name="aModel"></param>
		/// <param name="aValue"></param>
		public static void SetBBMarkupText(object aModel, object aValue)
		{
			var asDiagramItem = aModel as IDiagramItem;
			if (asDiagramItem == null)
			{
				return;
			}

			// A null value clears the text and skips BB conversion.
			if (aValue == null)
			{
				asDiagramItem.Text = string.Empty;
				return;
			}

			string bbcode = aValue.ToString().Trim();

			const string openSizeToken = "[size=";
			const string closeSizeToken = "[/size]";

			// Wraps the trimmed text only when it neither starts with "[size=" (case-insensitive)
			// nor ends with "[/size]". "hello" becomes "[size=11]hello[/size]", while
			// "[SIZE=14]hi" is left as it is.
			if (!bbcode.StartsWith(openSizeToken, StringComparison.InvariantCultureIgnoreCase) &&
				!bbcode.EndsWith(closeSizeToken))
			{
				bbcode = string.Concat("[size=11]", bbcode, closeSizeToken);
			}

			try
			{
				// If BBToMarkup throws, the exception is logged and Text keeps its previous value.
				asDiagramItem.Text = RTBMarkupUtils.BBToMarkup(bbcode, false, true);
			}
			catch (Exception exc)
			{
				Utils.Manifests.ApplicationManifest.GetLogger().DumpException(exc, "Failed to parse BB Code");
			}

		}
	}
}
