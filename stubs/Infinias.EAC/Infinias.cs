// Stand-in for the Infinias EAC server's plug-in interface and its string helper.
// The server can't be had: this holds only what the CalraNia plug-in calls.
using System.Collections.Generic;
using HttpServer.MVC.Controllers;

namespace Infinias.EAC.RuleAction.WebServerPlugin
{
	/// <summary>What the server loads through MEF: a plug-in and the controllers that answer its requests.</summary>
	public interface IWebServerPlugin
	{
		IList<RequestController> Controllers { get; }
	}
}

namespace Infinias.EAC
{
	public static class StringExtensions
	{
		/// <summary>The key of a device known by its address: the address, trimmed and in lower case.</summary>
		public static string ToDeviceId(this string address)
		{
			return address.Trim().ToLowerInvariant();
		}
	}
}
