/*
 * These tests run query strings from the World project and compare the rows against the fixed
 * ages, moods, colours and links that World sets up. Each test class instance rebuilds the
 * repository and clears cached results through World. Tests that change global modes, such as
 * multi-user mode, claims or the result cache, restore them in finally blocks, because the state
 * outlives the test. Error cases expect ElravoApiException with QuerySyntaxError.
 */
using System;
using System.IO;
using System.Linq;
using Elravo.ModelFramework;
using Elravo.ModelFramework.Locking;
using Elravo.Models.General.ModelCustomization;
using Elravo.Server.Client;
using Xunit;

namespace Elravo.Api.Tests
{
	[Collection("repository")]
	public class QueryTests
	{
		private readonly World mWorld = new World();

		/// <summary>
		/// Names are sorted and joined with commas, so row order never matters, and an empty result
		/// gives "".
		/// </summary>
		private string Names(string aQuery)
		{
			ResultSet rs = mWorld.Proxy(mWorld.Root).RunQuery(aQuery);
			return string.Join(",", rs.Rows.Select(r => r.GetDisplayName()).OrderBy(n => n));
		}

		/// <summary>
		/// Worked cases: "Age &gt; 10" keeps Anna (30) and Carl (70) but drops Ben (5); Green
		/// resolves through the known colour name to 0,128,0, Carl's colour; Carl is born
		/// 1930-01-01; the fourth Compare argument "false" matches "A" without case and "cs" with
		/// case; World has no Friend, so it matches "not isset".
		/// </summary>
		[Theory]
		[InlineData("Age > 10", "Anna,Carl")]
		[InlineData("Alive = false", "Carl")]
		[InlineData("Mood = Angry", "Ben")]
		[InlineData("Color = #FFFF0000", "Anna")]
		[InlineData("Color = Green", "Carl")]
		[InlineData("Born < '1950-06-01'", "Carl")]
		[InlineData("Friend = @Carl", "Anna")]
		[InlineData("Compare(DisplayName, contains, \"n\")", "Anna,Ben")]
		[InlineData("Compare(DisplayName, contains, \"A\", \"false\")", "Anna,Carl")]
		[InlineData("Compare(DisplayName, contains, \"A\", \"cs\")", "Anna")]
		[InlineData("Compare(Friend, not isset)", "Ben,Carl,World")]
		[InlineData("Template(eq, Hero)", "Anna")]
		[InlineData("IsObjectType(noneof, Character)", "World")]
		[InlineData("IsObjectType(anyof, Project)", "World")]
		[InlineData("from project where Age > 10", "Anna,Carl")]
		[InlineData("Feature(anyof, Stats)", "Anna")]
		[InlineData("IsDescendantOf(self)", "Anna,Ben,Carl")]
		[InlineData("IsAncestorOf(@Ben)", "Anna,World")]
		[InlineData("Age > 10 and Alive or Mood = Angry", "Anna,Ben")]
		[InlineData("Compare(DisplayName, matches, \"^[AB]\") and Alive = false", "")]
		public void EachFunctionKindReturnsItsRows(string aQuery, string aNames)
		{
			// In the mixed query, Anna passes Age > 10 and Alive, Ben passes Mood = Angry, and
			// Carl fails both because he is dead and calm.
			Assert.Equal(aNames, Names(aQuery));
		}

		[Fact]
		public void FeatureAllOfNeedsEveryFeatureEvenWhenOneIsUsedTwice()
		{
			var repo = ModelRepository.Instance;
			repo.Add(new FeatureBlueprint { TechnicalName = "Skills" });
			// The override wraps the first blueprint, which is expected to be Stats, so Hero holds
			// Stats twice but never Skills, and allof Stats, Skills matches nobody.
			mWorld.Hero.Features.Add(repo.Add(new FeatureOverride(repo.GetModels<FeatureBlueprint>().First())));
			Assert.Equal("", Names("Feature(allof, Stats, Skills)"));
			Assert.Equal("Anna", Names("Feature(allof, Stats)"));
		}

		[Fact]
		public void ClaimedByAndHasConflictFindTheirObjects()
		{
			// ClaimedBy needs multi-user mode, and renaming Carl's technical name to "Anna" gives
			// the two a technical-name conflict; the finally block undoes the mode and the claim.
			AwsConnector.Instance.Mode = AwsMode.MultiUser;
			LockManager.Instance.SetClaim(mWorld.Ben, "eve", Guid.NewGuid());
			mWorld.Carl.TechnicalName = "Anna";
			try
			{
				Assert.Equal("Ben", Names("ClaimedBy(anyof, \"eve\")"));
				Assert.Equal("Anna,Carl", Names("HasConflict(TechnicalNames)"));
			}
			finally
			{
				AwsConnector.Instance.Mode = AwsMode.SingleUser;
				LockManager.Instance.SetClaim(mWorld.Ben, null, Guid.Empty);
			}
		}

		[Fact]
		public void ClaimedByIsRefusedInSingleUserProjects()
		{
			// World runs in single-user mode, where ClaimedBy is rejected as a syntax error.
			var ex = Assert.Throws<ElravoApiException>(() => Names("ClaimedBy(anyone)"));
			Assert.Equal(ErrorCode.QuerySyntaxError, ex.ErrorCode);
		}

		[Theory]
		[InlineData("Age >")]
		[InlineData("Unknown(1)")]
		[InlineData("Template(eq, Nobody)")]
		[InlineData("Age > 1 limit 0")]
		public void SyntaxErrorsFailWithQuerySyntaxError(string aQuery)
		{
			var ex = Assert.Throws<ElravoApiException>(() => Names(aQuery));
			Assert.Equal(ErrorCode.QuerySyntaxError, ex.ErrorCode);
		}

		[Fact]
		public void OrderLimitAndCsvDumpKeepTheRows()
		{
			// Age > 1 keeps all three characters, descending order puts Carl (70) before Anna
			// (30), limit 2 drops Ben, and cell (0,1) is Carl's Age.
			ResultSet rs = mWorld.Proxy(mWorld.Root).RunQuery("select DisplayName, Age where Age > 1 order by Age desc limit 2");
			Assert.Equal("70", rs.GetValue(0, 1));
			string file = Path.GetTempFileName();
			rs.DumpToCSV(file);
			Assert.Equal(new[] { "DisplayName,Age", "Carl,70", "Anna,30" }, File.ReadAllLines(file));
			File.Delete(file);
			// Ids are rendered as 0x followed by 16 upper-case hex digits.
			Assert.Equal(string.Format("0x{0:X16}", mWorld.Carl.Id), mWorld.Proxy(mWorld.Root).RunQuery("select Id, DisplayName where Age > 50").GetValue(0, 0));
			var speed = ModelRepository.Instance.Add(new TraitOverride { TechnicalName = "Speed" });
			ModelRepository.Instance.GetModels<FeatureBlueprint>().Single().Traits.Add(speed);
			mWorld.Hero.Features.Single().Traits.Add(speed);
			// Stats.* expands to Strength and Speed, "not Stats.Speed" removes Speed, and only
			// Anna uses Hero, so the single cell is her Strength of 7.
			rs = mWorld.Proxy(mWorld.Root).RunQuery("select Stats.*, not Stats.Speed where Template(anyof, Hero)");
			Assert.Equal(new[] { "Stats.Strength" }, rs.Columns.KeyList);
			Assert.Equal("7", rs.GetValue(0, 0));
		}

		[Fact]
		public void GroupByKeepsEqualValuesTogether()
		{
			// Grouping keeps all three rows instead of merging them, and ordering by Alive puts
			// Carl, the only dead one, first.
			ResultSet rs = mWorld.Proxy(mWorld.Root).RunQuery("Age > 1 group by Alive order by Alive");
			Assert.Equal("Carl", rs.Rows[0].GetDisplayName());
			Assert.Equal(3, rs.Rows.Count);
		}

		[Fact]
		public void ComplexityWeighsAQueryBelowSelfLessThanAnOpenOne()
		{
			var elders = ModelRepository.Instance.Add(new TraitOverride { TechnicalName = "Elders", Value = new QueryReferenceStripTraitValue() });
			ModelRepository.Instance.GetModels<FeatureBlueprint>().Single().Traits.Add(elders);
			// A thousand extra characters and fifty copies of Anna make the estimate depend on the
			// query: a FROM SELF query rates VeryLow, an open one Low.
			for (int i = 0; i < 1000; i++)
			{
				ModelRepository.Instance.Add(new Character());
			}
			var objects = Enumerable.Repeat<BusinessModel>(mWorld.Anna, 50).ToList();
			elders.MetaData["Value"] = "FROM SELF Age > 50";
			Assert.Equal(QueryTools.Complexity.VeryLow, QueryTools.EstimateComplexity(objects));
			elders.MetaData["Value"] = "Age > 50";
			Assert.Equal(QueryTools.Complexity.Low, QueryTools.EstimateComplexity(objects));
		}

		[Fact]
		public void CachedResultsAreReusedOnlyWhileEnabled()
		{
			// With the cache on, the same query returns the same ResultSet instance; once the
			// cache is off, a new one is built, and the finally block leaves the cache off.
			QueryTools.ResultCacheEnabled = true;
			try
			{
				ResultSet first = mWorld.Proxy(mWorld.Root).RunQuery("Age > 10");
				Assert.Same(first, mWorld.Proxy(mWorld.Root).RunQuery("Age > 10"));
				QueryTools.ResultCacheEnabled = false;
				Assert.NotSame(first, mWorld.Proxy(mWorld.Root).RunQuery("Age > 10"));
			}
			finally
			{
				QueryTools.ResultCacheEnabled = false;
			}
		}
	}
}
