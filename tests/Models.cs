// Test models: a small project of characters held by the stand-in repository.
using System;
using System.Windows.Media;
using Elravo.ModelFramework;
using Elravo.Models.General;
using Elravo.Models.General.ModelCustomization;

namespace Elravo.Api.Tests
{
	public enum Mood
	{
		Calm,
		Angry,
		Sad
	}

	public class Character : HierarchicalModel
	{
		public int Age { get; set; }
		public bool Alive { get; set; }
		public Mood Mood { get; set; }
		public DateTime Born { get; set; }
		public Character Friend { get; set; }
	}

	/// <summary>
	/// A project "World" with a template "Hero" (feature "Stats", trait "Strength") and the
	/// characters Anna (30, alive, calm, red, Hero, Strength 7), her child Ben (5, alive, angry)
	/// and Carl (70, dead, sad, green).
	/// </summary>
	public class World
	{
		public Project Root;
		public ModelTemplate Hero;
		public Character Anna, Ben, Carl;

		public World()
		{
			ModelRepository.Reset();
			QueryTools.ClearCachedResults();
			var repo = ModelRepository.Instance;
			Root = repo.Add(new Project { DisplayName = "World", TechnicalName = "World" });
			var stats = repo.Add(new FeatureBlueprint { TechnicalName = "Stats" });
			var strength = repo.Add(new TraitOverride { TechnicalName = "Strength" });
			stats.Traits.Add(strength);
			Hero = repo.Add(new ModelTemplate { TechnicalName = "Hero" });
			Hero.Features.Add(repo.Add(new FeatureOverride(stats)));
			Anna = Add("Anna", 30, true, Mood.Calm, MakeColor(255, 0, 0), Root);
			Anna.FeatureStorage.OriginTemplate = new ModelReference<ModelTemplate>(Hero.Id);
			Anna.FeatureStorage.Values[strength.Id] = 7;
			Ben = Add("Ben", 5, true, Mood.Angry, null, Anna);
			Carl = Add("Carl", 70, false, Mood.Sad, MakeColor(0, 128, 0), Root);
			Anna.Friend = Carl;
		}

		private static Elravo.ModelFramework.Types.Color MakeColor(byte aRed, byte aGreen, byte aBlue)
		{
			return new Elravo.ModelFramework.Types.Color(new Color { A = 255, R = aRed, G = aGreen, B = aBlue });
		}

		private static Character Add(string aName, int aAge, bool aAlive, Mood aMood, Elravo.ModelFramework.Types.Color aColor, HierarchicalModel aParent)
		{
			var c = ModelRepository.Instance.Add(new Character
			{
				DisplayName = aName, TechnicalName = aName, Age = aAge, Alive = aAlive, Mood = aMood, Color = aColor,
				Born = new DateTime(2000 - aAge, 1, 1)
			});
			c.Parent = aParent;
			return c;
		}

		public ObjectProxy Proxy(BaseModel aModel)
		{
			return ApiHelper.WrapModel(aModel);
		}
	}
}
