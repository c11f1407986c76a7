using System.Linq;
using Xunit;

namespace Elravo.Api.Tests
{
	[Collection("repository")]
	public class QueryTests
	{
		private readonly World mWorld = new World();

		private string[] Names(string aQuery)
		{
			ResultSet rs = mWorld.Proxy(mWorld.Root).RunQuery(aQuery);
			return rs.Rows.Select(r => r.GetDisplayName()).OrderBy(n => n).ToArray();
		}

		[Fact]
		public void RunQueryComparesNumbers()
		{
			Assert.Equal(new[] { "Anna", "Carl" }, Names("Age > 10"));
		}
	}
}
