using System;
using System.Linq;
using System.Windows;
using Elravo.Editor.Scripting;
using Elravo.ModelFramework;
using Elravo.ModelFramework.Locking;
using Elravo.ModelFramework.Scripting;
using Xunit;

namespace Elravo.Api.Tests
{
	public class Box : DiagramItem, IModelWithExpression
	{
		public ScriptTraitExpression Expression { get; set; }
	}

	[Collection("repository")]
	public class ObjectProxyTests : IDisposable
	{
		private readonly World mWorld = new World();

		public void Dispose()
		{
			LockManager.Instance.SetClaim(mWorld.Root, null, Guid.Empty);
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
			Assert.Equal("Hero", anna.GetTemplateTechnicalName());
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
			proxy.SetFlowSize(100000, 1);
			Assert.Equal(new Point(10, 20), box.Position);
			Assert.Equal(CommonConsts.MaximumSize.Width, proxy.GetFlowSize().Width);
			Assert.Equal(40, box.Size.Height);
		}

		[Fact]
		public void ChangeUnderAParentClaimedByAnotherUserIsRefused()
		{
			var box = ModelRepository.Instance.Add(new Box { Parent = mWorld.Root });
			LockManager.Instance.SetClaim(mWorld.Root, "other", Guid.NewGuid());
			var ex = Assert.Throws<ElravoApiException>(() => mWorld.Proxy(box).SetFlowPosition(1, 2));
			Assert.Equal(ErrorCode.AccessDenied, ex.ErrorCode);
		}

		[Fact]
		public void ValidatesExpressoScripts()
		{
			ObjectProxy box = mWorld.Proxy(ModelRepository.Instance.Add(new Box { Parent = mWorld.Root }));
			Assert.True(box.IsValidExpressoScript("a = (1 + 2)"));
			var ex = Assert.Throws<ElravoApiException>(() => box.ValidateExpressoScript("a = (1 + 2"));
			Assert.Equal(ErrorCode.ScriptingError, ex.ErrorCode);
		}
	}
}
