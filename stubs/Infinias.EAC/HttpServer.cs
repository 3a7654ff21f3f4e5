// Stand-in for the HttpServer MVC framework of the Infinias EAC server: the controller base class,
// the request as a controller sees it, the routing of a request to a controller's method,
// and the rendering of ".st" view files. Only what the CalraNia plug-in and the server stand-in call.
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;

namespace HttpServer.MVC.Controllers
{
	public abstract class RequestController : ICloneable
	{
		/// <summary>The request that this controller, a clone made for it, answers.</summary>
		public HttpRequest Request { get; set; }

		public abstract object Clone();
	}

	public class HttpRequest
	{
		public HttpRequest(string queryString, string form)
		{
			QueryString = new HttpInput(queryString);
			Form = new HttpInput(form);
		}

		public HttpInput QueryString { get; private set; }

		public HttpInput Form { get; private set; }
	}

	/// <summary>The url-encoded fields of a query string or of a form's body.</summary>
	public class HttpInput
	{
		private readonly string _fields;

		public HttpInput(string fields)
		{
			_fields = fields ?? string.Empty;
		}

		public string ToString(bool urlEncoded)
		{
			return urlEncoded ? _fields : WebUtility.UrlDecode(_fields);
		}
	}

	public static class Routing
	{
		private static readonly string[] Verbs = { "GET", "POST", "PUT" };

		/// <summary>
		/// The verb and the path of a controller's method, null where its name starts with no verb:
		/// GetHdvrCreatePage of a controller in namespace CalraNia.HDVR is GET /CalraNia/HDVR/HDVR/Create/Page
		/// (a word that names a segment of the namespace is written as that segment).
		/// </summary>
		public static string[] Route(MethodInfo method)
		{
			string[] words = Regex.Matches(method.Name, "[A-Z][a-z0-9]*").Cast<Match>().Select(m => m.Value).ToArray();
			string[] segments = method.ReflectedType.Namespace.Split('.');
			if (words.Length < 2 || !Verbs.Contains(words[0].ToUpperInvariant()))
				return null;
			var path = words.Skip(1).Select(w => segments.FirstOrDefault(s => s.Equals(w, StringComparison.OrdinalIgnoreCase)) ?? w);
			return new[] { words[0].ToUpperInvariant(), "/" + string.Join("/", segments.Concat(path)) };
		}
	}
}

namespace HttpServer.MVC.Templates
{
	public static class StringTemplate
	{
		/// <summary>The template with each $Name$ replaced by the model's property of that name, HTML-encoded.</summary>
		public static string Render(string template, object model)
		{
			return Regex.Replace(template, @"\$(\w+)\$", m =>
			{
				PropertyInfo property = model.GetType().GetProperty(m.Groups[1].Value);
				return property == null ? m.Value : WebUtility.HtmlEncode(Convert.ToString(property.GetValue(model)));
			});
		}
	}
}
