using Infinias.EAC.RuleAction.Discovery;
namespace CalraNia.HDVR
{
    public class DiscoveryController : ControllerBase<DiscoveryController>
    {
        public DiscoveryController()
        { }

        /// <summary>
        /// Used by Clone; this class declares no fields, so any copied state comes from the base
        /// constructor.
        /// </summary>
        public DiscoveryController(DiscoveryController controller) : base(controller) { }

        /// <summary>
        /// Clone this instance of ControllerBase.
        /// </summary>
        /// <returns>Return a copy of this instance.</returns>
        public override object Clone()
        {
            // Returned as object, so callers cast it back.
            return new DiscoveryController(this);
        }

        public override void BeginDiscoverDevice()
        {

        }

        public override void EndDiscoverDevice()
        {

        }
    }
}
