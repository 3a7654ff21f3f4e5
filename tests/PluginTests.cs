using System.Linq;
using Xunit;

namespace CalraNia.HDVR.Tests
{
	public class PluginTests : ServerTest
	{
		[Fact]
		public void TheServerLoadsThePluginWithItsTwoControllers()
		{
			Assert.Equal(new[] { typeof(DiscoveryController), typeof(HdvrController) }, Server.Controllers.Select(c => c.GetType()));
			Assert.Equal("[]", Get(Uri + "Instances/Names"));
			// A path that no controller method routes to gives null from Answer.
			Assert.Null(Get("/CalraNia/HDVR/Nothing"));
		}
	}
}
