using System;
using Obdalia.Int.Pub.Common.Wcf;
using static Obdalia.Int.Pub.Common.EnumSdkServices;

namespace LanleTix
{
    /// <summary>
    /// Groups the identifiers and connection data for one event. EventID stays null until assigned,
    /// and Status and SdkInterface start at their enums' default values.
    /// </summary>
    public class EventDetails
    {
        /// <summary>
        ///     Gets or sets the current status.
        /// </summary>
        /// <value>The status.</value>
        public EventStatus Status { get; set; }

        /// <summary>
        ///     Gets or sets the integration customer profile identifier.
        /// </summary>
        /// <value>The cust profile identifier.</value>
        public int CustProfileId { get; set; }

        /// <summary>
        ///     Gets or sets the request identifier.
        /// </summary>
        /// <value>The request identifier.</value>
        public Guid RequestID { get; set; }

        /// <summary>
        /// Gets or sets the event id.
        /// </summary>
        /// <value>The event id.</value>
        public int? EventID { get; set; }

        /// <summary>
        ///     Gets or sets the sdk interface type.
        /// </summary>
        /// <value>The SDK interface.</value>
        public SdkInterfaces SdkInterface { get; set; }

        /// <summary>
        ///     Gets or sets the current request sequence identifier.
        /// </summary>
        /// <value>The request sequence identifier.</value>
        public int RequestSequenceID { get; set; }

        /// <summary>
        /// Gets or sets the client connection.
        /// </summary>
        /// <value>The service connection.</value>
        public string ServiceConnection { get; set; }

        /// <summary>
        ///     Gets or sets the service host.
        /// </summary>
        /// <value>The service host.</value>
        public string ServiceHost { get; set; }

        /// <summary>
        ///     Gets the signal r connection.
        /// </summary>
        /// <value>The signal r connection.</value>
        public string SignalRKey
        {
            // Computed on every read, so it follows later changes to either part. For example,
            // host "h1" with connection "c7" gives "h1~c7". A null part concatenates as empty, so
            // two nulls give "~".
            get { return ServiceHost + "~" + ServiceConnection; }
        }
    }
}
