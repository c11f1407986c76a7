// Plays the host editor's part: fills the stand-in repository with a few models, then uses the
// library to read and set a property, run queries and write a result as CSV.
using System;
using System.IO;
using System.Linq;
using Elravo.Api;
using Elravo.ModelFramework;
using Elravo.Models.General;
using Elravo.Models.General.ModelCustomization;

namespace Elravo.Example
{
	/// <summary>
	/// Character is a hierarchical model with two public settable properties; ModelTypeRegistry
	/// turns public instance properties into API properties, so Age becomes an Integer and Alive a
	/// Boolean.
	/// </summary>
	public class Character : HierarchicalModel
	{
		public int Age { get; set; }
		public bool Alive { get; set; }
	}

	public static class Program
	{
		public static void Main(string[] aArgs)
		{
			// The first argument, if given, names the CSV file; otherwise result.csv is used.
			string csvFile = aArgs.Length > 0 ? aArgs[0] : "result.csv";
			var repo = ModelRepository.Instance;
			var project = repo.Add(new Project { DisplayName = "Tales", TechnicalName = "Tales" });
			var hero = repo.Add(new ModelTemplate { TechnicalName = "Hero" });
			var anna = AddCharacter("Anna", 30, true, project);
			anna.FeatureStorage.OriginTemplate = new ModelReference<ModelTemplate>(hero.Id);
			// Ben's parent is Anna, not the project.
			AddCharacter("Ben", 5, true, anna);
			AddCharacter("Carl", 70, false, project);

			ObjectProxy annaProxy = ApiHelper.WrapModel(anna);
			Console.WriteLine("Anna's age: {0}, template: {1}", annaProxy["Age"], annaProxy.GetTemplateTechnicalName());
			annaProxy["Age"] = 31;
			// Reads the model directly to show that the proxy's write reached it.
			Console.WriteLine("Anna's age after the change: {0}", anna.Age);

			ObjectProxy projectProxy = ApiHelper.WrapModel(project);
			Print("Age > 10", projectProxy.RunQuery("Age > 10"));
			Print("IsDescendantOf(self) and Alive", annaProxy.RunQuery("IsDescendantOf(self) and Alive"));
			// The result is kept because it is both printed and written as CSV.
			ResultSet all = projectProxy.RunQuery("select DisplayName, Age where IsDescendantOf(self) order by Age desc");
			Print("select DisplayName, Age where IsDescendantOf(self) order by Age desc", all);
			all.DumpToCSV(csvFile);
			Console.WriteLine("Written to {0}:", csvFile);
			// Reads the written file back to show its contents.
			Console.Write(File.ReadAllText(csvFile));
		}

		private static Character AddCharacter(string aName, int aAge, bool aAlive, HierarchicalModel aParent)
		{
			var character = ModelRepository.Instance.Add(new Character { DisplayName = aName, TechnicalName = aName, Age = aAge, Alive = aAlive });
			// The parent is set after the model is added to the repository.
			character.Parent = aParent;
			return character;
		}

		private static void Print(string aQuery, ResultSet aResult)
		{
			Console.WriteLine("{0}:", aQuery);
			foreach (ObjectProxy row in aResult.Rows)
			{
				Console.WriteLine("  {0} (Age {1})", row.GetDisplayName(), row["Age"]);
			}
		}
	}
}
