/*
 * Exposes a MEF-exported web server plugin whose only job is to hand the host a fixed list of two
 * request controllers, created once when the plugin instance is constructed.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using HttpServer.MVC.Controllers;
using HttpServer.MVC.Templates;
using Infinias.EAC.RuleAction.WebServerPlugin;
using Infinias.EAC.RuleAction.Discovery;

namespace CalraNia.HDVR
{
    /// <summary>
    /// The contract name and IWebServerPlugin type let a composition container find and create this
    /// class as a plugin.
    /// </summary>
    [Export("CalraNia", typeof(IWebServerPlugin))]
    public class CalraNia : IWebServerPlugin
    {
        private List<RequestController> _controllers;

        public CalraNia()
        {
            _controllers = new List<RequestController>();
            _controllers.Add(new DiscoveryController());
            _controllers.Add(new HdvrController());
        }

        #region IWebServerPlugin

        /// <summary>
        /// Returns the same list built in the constructor, not a copy.
        /// </summary>
        public IList<RequestController> Controllers { get { return _controllers; } }

        #endregion
    }
}
