/*
 * These tests drive ObjectProxy, the scripting wrapper that ApiHelper.WrapModel builds around a
 * model, and check each change by reading the wrapped model directly. Each test gets a fresh
 * World, because xUnit builds a new class instance per test and the field initializer rebuilds the
 * shared repository. Tests that claim objects for another user expect ElravoApiException with
 * AccessDenied from every write under that claim. Dispose releases the claims on Root and Carl, so
 * a failed test cannot leave them locked for the next one.
 */
using System;
using System.Linq;
using System.Windows;
using Elravo.Editor.Scripting;
using Elravo.ModelFramework;
using Elravo.ModelFramework.Locking;
using Elravo.ModelFramework.Scripting;
using Elravo.ModelFramework.Utils;
using Elravo.Models.General.ModelCustomization;
using Elravo.Models.Scripting;
using Elravo.Models.Worlds;
using Elravo.Wpf.Framework.Controls;
using Xunit;

namespace Elravo.Api.Tests
{
	/// <summary>
	/// A diagram item that carries an expression, used for flow position and size, pins, scripts
	/// and text tests.
	/// </summary>
	public class Box : DiagramItem, IModelWithExpression
	{
		public ScriptTraitExpression Expression { get; set; }
	}

	/// <summary>
	/// A model whose Members list holds character references rather than an attachment strip, used
	/// to check that strip insertion also works on a plain reference list.
	/// </summary>
	public class Cast : HierarchicalModel
	{
		public CustodianObservableList<ModelReference<Character>> Members { get; } = new CustodianObservableList<ModelReference<Character>>();
	}

	/// <summary>
	/// A shape with pivot and outline points, used only by the pivot test.
	/// </summary>
	public class Area : DiagramItem, ICShape
	{
		public bool AutoPivot { get; set; }
		public double PivotX { get; set; }
		public double PivotY { get; set; }
		public Point[] Points { get; set; }
	}

	/// <summary>
	/// Shares the "repository" collection with QueryTests, so xUnit never runs these tests in
	/// parallel over the singleton repository.
	/// </summary>
	[Collection("repository")]
	public class ObjectProxyTests : IDisposable
	{
		private readonly World mWorld = new World();

		public void Dispose()
		{
			// A null owner and Guid.Empty release a claim; both Root and Carl are claimed by some
			// tests.
			LockManager.Instance.SetClaim(mWorld.Root, null, Guid.Empty);
			LockManager.Instance.SetClaim(mWorld.Carl, null, Guid.Empty);
		}

		[Fact]
		public void ReadsAndSetsPropertiesByName()
		{
			ObjectProxy anna = mWorld.Proxy(mWorld.Anna);
			Assert.Equal(30, anna["Age"]);
			Assert.Equal(PropertyDataType.Integer, anna.GetDataType("Age"));
			anna["Age"] = 31;
			anna.SetDisplayName("Annie");
			Assert.Equal(31, mWorld.Anna.Age);
			Assert.Equal("Annie", mWorld.Anna.DisplayName);
			// The template name comes from the origin template that World sets on Anna's
			// FeatureStorage.
			Assert.Equal("Hero", anna.GetTemplateTechnicalName());
		}

		[Fact]
		public void DescribesPropertiesAndSwitchesTemplates()
		{
			ObjectProxy anna = mWorld.Proxy(mWorld.Anna), carl = mWorld.Proxy(mWorld.Carl);
			Assert.Equal("Angry", anna.GetPropertyInfo("Mood").GetNameOfEnumValue(Mood.Angry));
			Assert.True(anna.GetPropertyInfo("IsSane").ReadOnly);
			Assert.True(anna.HasProperty("Stats.Strength"));
			// Carl has no origin template, so the Stats.Strength trait reached through Hero does
			// not exist on him.
			Assert.False(carl.HasProperty("Stats.Strength"));
			Assert.False(anna.HasProperty("Nonsense"));
			// Age is an integer, not an enum, so enum lookup by name fails.
			Assert.False(anna.GetPropertyInfo("Age").TryGetEnumValueByName("Calm", out _));
			Assert.Contains("Stats.Strength", anna.GetAvailableProperties());
			// PropertyFilter.Base leaves out the traits that come from the template.
			Assert.DoesNotContain("Stats.Strength", anna.GetAvailableProperties(PropertyFilter.Base));
			// Giving Hero the Character model type lets Carl take the template; the Box is not a
			// Character, so the same call fails with InvalidTemplateType.
			mWorld.Hero.ModelType = new ModelTypeInfo { DotNetType = typeof(Character) };
			carl.SetTemplate("Hero");
			Assert.Equal(mWorld.Hero.Id, carl.GetTemplateId());
			var box = ModelRepository.Instance.Add(new Box { Parent = mWorld.Root });
			var ex = Assert.Throws<ElravoApiException>(() => mWorld.Proxy(box).SetTemplate(mWorld.Hero.Id));
			Assert.Equal(ErrorCode.InvalidTemplateType, ex.ErrorCode);
		}

		[Fact]
		public void SetsAnObjectReference()
		{
			ObjectProxy anna = mWorld.Proxy(mWorld.Anna), ben = mWorld.Proxy(mWorld.Ben);
			// Friend accepts another Character, but the test expects Anna herself and the World
			// project to be refused.
			Assert.True(anna.MaySetObjectReference("Friend", ben));
			Assert.False(anna.MaySetObjectReference("Friend", anna));
			Assert.False(anna.MaySetObjectReference("Friend", mWorld.Proxy(mWorld.Root)));
			anna["Friend"] = ben;
			Assert.Same(mWorld.Ben, mWorld.Anna.Friend);
			// Reading an object reference back yields a proxy equal to the one written.
			Assert.Equal(ben, anna["Friend"]);
		}

		[Fact]
		public void ReadsParentAndChildren()
		{
			ObjectProxy anna = mWorld.Proxy(mWorld.Anna);
			Assert.Equal(mWorld.Root.Id, anna.GetParent().Id);
			Assert.Equal(new[] { "Ben" }, anna.GetChildren().Select(c => c.GetDisplayName()));
		}

		[Fact]
		public void SetsFlowPositionAndClampsSize()
		{
			var box = ModelRepository.Instance.Add(new Box { Parent = mWorld.Root });
			ObjectProxy proxy = mWorld.Proxy(box);
			proxy.SetFlowPosition(10, 20);
			// The test expects a width of 100000 to be cut to CommonConsts.MaximumSize.Width and a
			// height of 1 to be raised to 40.
			proxy.SetFlowSize(100000, 1);
			Assert.Equal(new Point(10, 20), box.Position);
			Assert.Equal(CommonConsts.MaximumSize.Width, proxy.GetFlowSize().Width);
			Assert.Equal(40, box.Size.Height);
		}

		[Fact]
		public void ChangeUnderAParentClaimedByAnotherUserIsRefused()
		{
			var box = ModelRepository.Instance.Add(new Box { Parent = mWorld.Root });
			// Only the parent Root is claimed, yet moving the unclaimed box under it is refused.
			LockManager.Instance.SetClaim(mWorld.Root, "other", Guid.NewGuid());
			var ex = Assert.Throws<ElravoApiException>(() => mWorld.Proxy(box).SetFlowPosition(1, 2));
			Assert.Equal(ErrorCode.AccessDenied, ex.ErrorCode);
		}

		[Fact]
		public void ValidatesExpressoScripts()
		{
			ObjectProxy box = mWorld.Proxy(ModelRepository.Instance.Add(new Box { Parent = mWorld.Root }));
			// IsValidExpressoScript answers with a bool, while ValidateExpressoScript throws
			// ScriptingError for the unclosed parenthesis.
			Assert.True(box.IsValidExpressoScript("a = (1 + 2)"));
			var ex = Assert.Throws<ElravoApiException>(() => box.ValidateExpressoScript("a = (1 + 2"));
			Assert.Equal(ErrorCode.ScriptingError, ex.ErrorCode);
			// Expression is written and read as script text, and the query below can match on it.
			box["Expression"] = "tide = tide + 1";
			Assert.Equal("tide = tide + 1", box["Expression"]);
			Assert.Equal(box.Id, Assert.Single(mWorld.Proxy(mWorld.Root).RunQuery("Compare(Expression, contains, 'tide')").Rows).Id);
		}

		[Fact]
		public void AddsAndRemovesPins()
		{
			var box = ModelRepository.Instance.Add(new Box { Parent = mWorld.Root });
			ObjectProxy proxy = mWorld.Proxy(box);
			ObjectProxy first = proxy.AddInputPin();
			ObjectProxy second = proxy.AddInputPin();
			// The two pins' PinIndex values are swapped by hand, and GetInputPins is expected to
			// follow PinIndex rather than the order in which the pins were added.
			box.InputPins[0].PinIndex = 1;
			box.InputPins[1].PinIndex = 0;
			Assert.Equal(new[] { second.Id, first.Id }, proxy.GetInputPins().Select(p => p.Id));
			proxy.AddOutputPin();
			// Index 0 removes first, which is still at list position 0 although its PinIndex is
			// now 1.
			proxy.RemoveInputPin(0);
			Assert.Single(box.InputPins);
			Assert.DoesNotContain(first.Id, box.InputPins.Select(p => p.Id));
			Assert.Single(proxy.GetOutputPins());
			// An index past the single output pin surfaces as IndexOutOfRangeException, not as an
			// ElravoApiException.
			Assert.Throws<IndexOutOfRangeException>(() => proxy.RemoveOutputPin(1));
			// A claim on the box itself blocks both adding and removing pins, and the pin count
			// stays at one.
			LockManager.Instance.SetClaim(box, "other", Guid.NewGuid());
			Assert.Equal(ErrorCode.AccessDenied, Assert.Throws<ElravoApiException>(() => proxy.AddInputPin()).ErrorCode);
			Assert.Equal(ErrorCode.AccessDenied, Assert.Throws<ElravoApiException>(() => proxy.RemoveOutputPin(0)).ErrorCode);
			Assert.Single(box.InputPins);
			LockManager.Instance.SetClaim(box, null, Guid.Empty);
		}

		[Fact]
		public void EditsTheAttachmentStrip()
		{
			ObjectProxy anna = mWorld.Proxy(mWorld.Anna), ben = mWorld.Proxy(mWorld.Ben), carl = mWorld.Proxy(mWorld.Carl);
			anna.AddAttachmentToStrip("Attachments", carl);
			anna.InsertAttachmentIntoStrip("Attachments", ben, 0);
			// Add appends Carl, and inserting at 0 puts Ben in front of him.
			Assert.Equal(new[] { "Ben", "Carl" }, anna.GetAttachments().Select(a => a.GetDisplayName()));
			Assert.Equal(1, anna.FindIndex("Attachments", carl));
			// Carl is already in the strip, and the World project at index 3 lies past the two
			// entries; both are refused.
			Assert.False(anna.MayAddAttachmentToStrip("Attachments", carl));
			Assert.False(anna.MayInsertAttachmentIntoStrip("Attachments", mWorld.Proxy(mWorld.Root), 3));
			// Inserting an object into its own strip fails with InvalidObjectForStrip.
			var ex = Assert.Throws<ElravoApiException>(() => anna.InsertAttachmentIntoStrip("Attachments", anna, 0));
			Assert.Equal(ErrorCode.InvalidObjectForStrip, ex.ErrorCode);
			anna.RemoveAttachmentFromStrip("Attachments", ben);
			// With Ben removed only Carl is left, so index 1 is out of range.
			Assert.Equal(ErrorCode.OutOfRange, Assert.Throws<ElravoApiException>(() => anna.RemoveAttachmentFromStripAtIndex("Attachments", 1)).ErrorCode);
			anna.RemoveAttachmentFromStripAtIndex("Attachments", 0);
			Assert.Empty(mWorld.Anna.Attachments);
			anna.AddAttachmentToStrip("Attachments", ben);
			anna.ClearStrip("Attachments");
			// After ClearStrip, FindIndex reports -1 for a missing object.
			Assert.Equal(-1, anna.FindIndex("Attachments", ben));

			// Ports is a reference-strip trait added both to the Stats blueprint and to Hero's
			// override of it; once Carl also takes Hero, he carries an empty Ports strip.
			var ports = ModelRepository.Instance.Add(new TraitOverride { TechnicalName = "Ports", Value = new ReferenceStripTraitValueModelDependencyCollection() });
			ModelRepository.Instance.GetModels<FeatureBlueprint>().Single().Traits.Add(ports);
			mWorld.Hero.Features.Single().Traits.Add(ports);
			mWorld.Carl.FeatureStorage.OriginTemplate = new ModelReference<ModelTemplate>(mWorld.Hero.Id);
			anna.AddAttachmentToStrip("Stats.Ports", ben);
			Assert.Empty((System.Collections.Generic.IList<ObjectProxy>)carl["Stats.Ports"]);
			// anyof @Ben matches Anna's strip only, and isempty matches Carl, whose Ports strip
			// exists but holds nothing.
			Assert.Equal(new[] { anna.Id }, mWorld.Proxy(mWorld.Root).RunQuery("Compare(Stats.Ports, anyof, @Ben)").Rows.Select(r => r.Id));
			Assert.Equal(new[] { carl.Id }, mWorld.Proxy(mWorld.Root).RunQuery("Compare(Stats.Ports, isempty)").Rows.Select(r => r.Id));
		}

		[Fact]
		public void InsertsAReferenceIntoAnObjectList()
		{
			var cast = ModelRepository.Instance.Add(new Cast { Parent = mWorld.Root });
			mWorld.Proxy(cast).InsertAttachmentIntoStrip("Members", mWorld.Proxy(mWorld.Carl), 0);
			Assert.Equal(mWorld.Carl.Id, cast.Members.Single().Id);
		}

		[Fact]
		public void ReadsAndWritesIdsTextColourUrlAndPartition()
		{
			var box = ModelRepository.Instance.Add(new Box { Parent = mWorld.Root, TechnicalName = "B1" });
			box.ProjectPartition = new Elravo.ModelFramework.ProjectPartitioning.ProjectPartition { Guid = Guid.NewGuid() };
			ObjectProxy proxy = mWorld.Proxy(box);
			proxy.SetText("hello");
			// A null external id is expected to be stored as an empty string.
			proxy.SetExternalId(null);
			proxy.SetShortId(9);
			var red = new System.Windows.Media.Color { A = 255, R = 255 };
			proxy.SetColor(red);
			Assert.Equal("hello", box.Text);
			Assert.Equal("", box.ExternalId);
			Assert.Equal(9, proxy.GetShortId());
			Assert.Equal(red, box.Color.NativeColor);
			Assert.Equal(red, proxy.GetColor());
			Assert.Equal(box.ProjectPartition.Guid, proxy.GetPartitionId());
			// The proxy's URL equals the model's GetObjectUrl(true) and carries the technical name
			// B1.
			Assert.Equal(box.GetObjectUrl(true), proxy.GetObjectUrl());
			Assert.Contains("B1", proxy.GetObjectUrl());
		}

		[Fact]
		public void ReadOnlyPropertiesAndQueryBackedListsRefuseChanges()
		{
			// The query text "Age > 50" fills this strip; of Anna (30), Ben (5) and Carl (70),
			// only Carl qualifies.
			var elders = ModelRepository.Instance.Add(new TraitOverride { TechnicalName = "Elders", Value = new QueryReferenceStripTraitValue() });
			elders.MetaData["Value"] = "Age > 50";
			ModelRepository.Instance.GetModels<FeatureBlueprint>().Single().Traits.Add(elders);
			mWorld.Hero.Features.Single().Traits.Add(elders);
			ObjectProxy anna = mWorld.Proxy(mWorld.Anna);
			Assert.Equal(new[] { "Carl" }, ((System.Collections.Generic.IList<ObjectProxy>)anna["Stats.Elders"]).Select(p => p.GetDisplayName()));
			// IsSane is read-only, and a query-backed strip refuses both adding and clearing.
			Assert.Equal(ErrorCode.AccessDenied, Assert.Throws<ElravoApiException>(() => anna["IsSane"] = false).ErrorCode);
			Assert.Equal(ErrorCode.AccessDenied, Assert.Throws<ElravoApiException>(() => anna.AddAttachmentToStrip("Stats.Elders", mWorld.Proxy(mWorld.Ben))).ErrorCode);
			Assert.Equal(ErrorCode.AccessDenied, Assert.Throws<ElravoApiException>(() => anna.ClearStrip("Stats.Elders")).ErrorCode);

			// A claim on Carl by another user blocks his setters and makes MayAddAttachmentToStrip
			// answer false.
			LockManager.Instance.SetClaim(mWorld.Carl, "other", Guid.NewGuid());
			ObjectProxy carl = mWorld.Proxy(mWorld.Carl);
			Assert.Equal(ErrorCode.AccessDenied, Assert.Throws<ElravoApiException>(() => carl.SetShortId(3)).ErrorCode);
			Assert.False(carl.MayAddAttachmentToStrip("Attachments", anna));
		}

		[Fact]
		public void SpecialPropertiesGoThroughTheirSetters()
		{
			var box = ModelRepository.Instance.Add(new Box { Parent = mWorld.Root });
			ObjectProxy proxy = mWorld.Proxy(box);
			var blue = new System.Windows.Media.Color { A = 255, B = 255 };
			// FillColor is stored in BackgroundColor, and BBMarkupText is trimmed and wrapped in
			// [size=11] before it is turned into markup.
			proxy["FillColor"] = blue;
			proxy["BBMarkupText"] = " [b]hi[/b] ";
			Assert.Equal(blue, box.BackgroundColor.NativeColor);
			Assert.Equal(blue, proxy["FillColor"]);
			Assert.Equal(RTBMarkupUtils.BBToMarkup("[size=11][b]hi[/b][/size]", false, true), box.Text);
			// A null MarkupText is expected to leave an empty string.
			proxy["MarkupText"] = null;
			Assert.Equal("", box.Text);

			var variable = ModelRepository.Instance.Add(new Variable { Parent = mWorld.Root });
			// Writing 1 through VariableValueAsBool switches the variable to Boolean with default
			// true; "many" cannot become a number, so the next write fails with
			// CouldNotConvertValue.
			mWorld.Proxy(variable)["VariableValueAsBool"] = 1;
			Assert.Equal(VariableType.Boolean, variable.DataType);
			Assert.Equal(true, variable.DefaultValue);
			var bad = Assert.Throws<ElravoApiException>(() => mWorld.Proxy(variable)["VariableValueAsNumber"] = "many");
			Assert.Equal(ErrorCode.CouldNotConvertValue, bad.ErrorCode);
		}

		[Fact]
		public void ShapePivotIsReadAndWrittenRelativeToThePosition()
		{
			var area = ModelRepository.Instance.Add(new Area
			{
				Parent = mWorld.Root, Position = new Point(100, 50), AutoPivot = true,
				Points = new[] { new Point(0, 0), new Point(40, 20) }
			});
			ObjectProxy proxy = mWorld.Proxy(area);
			// PivotX is written in absolute coordinates: 130 minus position X 100 stores 30, and
			// the write switches AutoPivot off; reading adds the 100 back.
			proxy["PivotX"] = 130;
			Assert.Equal(30d, area.PivotX);
			Assert.False(area.AutoPivot);
			Assert.Equal(130d, proxy["PivotX"]);
			// Turning AutoPivot on recomputes the pivot as the middle of the points, (0+40)/2 = 20
			// and (0+20)/2 = 10, relative to the position.
			proxy["AutoPivot"] = true;
			Assert.Equal(new Point(20, 10), new Point(area.PivotX, area.PivotY));
		}
	}
}
