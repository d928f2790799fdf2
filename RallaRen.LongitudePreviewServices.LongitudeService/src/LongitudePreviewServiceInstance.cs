using System.Runtime.InteropServices;
using Microsoft.SharePoint.Administration;

namespace RallaRen.LongitudePreviewServices.LongitudeService
{
    /// <summary>
    /// Per-server instance of the service. ShouldProvision decides which servers get one.
    /// </summary>
    [Guid("447785A0-0C96-455D-8C84-09F65C956733")]
    public sealed class LongitudePreviewServiceInstance : SPIisWebServiceInstance
    {
        // Constructors
        public LongitudePreviewServiceInstance()
        {
        }

        /// <summary>
        /// Instances created through this constructor always take DefaultName.
        /// </summary>
        internal LongitudePreviewServiceInstance(SPServer server, LongitudePreviewService service)
            : this(LongitudePreviewServiceInstance.DefaultName, server, service)
        {
        }

        internal LongitudePreviewServiceInstance(
            string name, SPServer server, LongitudePreviewService service)
            : base(server, service)
        {
            this.Name = name;
        }

        // Properties
        /// <summary>
        /// Gets the default name.
        /// </summary>
        /// <value>
        /// The default name.
        /// </value>
        public static string DefaultName
        {
            get
            {
                return "Smart Previews Service Instance";
            }
        }

        /// <summary>
        /// Gets the display name.
        /// </summary>
        /// <value>
        /// The display name.
        /// </value>
        public override string DisplayName
        {
            get
            {
                return "Smart Previews Service";
            }
        }

        /// <summary>
        /// Gets the name of the type.
        /// </summary>
        /// <value>
        /// The name of the type.
        /// </value>
        public override string TypeName
        {
            get
            {
                return "Smart Previews Service";
            }
        }

        /// <summary>
        /// Determines whether the current object should be provisioned
        /// based on the <seealso cref="SPServerRole"/>.
        /// </summary>
        /// <param name="serverRole">The server role.</param>
        /// <returns>
        /// bool, true if should be provisioned; false otherwise.
        /// </returns>
        public override bool ShouldProvision(SPServerRole serverRole)
        {
            // Only application, single-server-farm and custom role servers are provisioned; every
            // other role returns false.
            if (serverRole == SPServerRole.Application ||
                serverRole == SPServerRole.SingleServerFarm ||
                serverRole == SPServerRole.Custom)
            {
                return true;
            }

            return false;
        }
    }
}
