using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Obdalia.Int.Pub.Common.DataObjects;
using Obdalia.Int.Pub.Common.Events;
using static Obdalia.Int.Pub.Common.EnumPublic;
using static Obdalia.Int.Pub.Common.EnumSdkServices;

namespace Obdalia.Int.Pub.Common.Wcf
{
    /// <summary>
    /// Outcome of a service call. WcfNone, Success and OK are the one "no error" value.
    /// </summary>
    [DataContract]
    public enum WcfStatus
    {
        [EnumMember] WcfNone = 0,
        Success = WcfNone,
        OK = WcfNone,
        [EnumMember] Warning,
        [EnumMember] Cancel,
        [EnumMember] Error
    }

    /// <summary>
    /// A request to the backend (or to the helper): the event and the caller's session.
    /// </summary>
    public class Request
    {
        public SdkEventArgs EventData { get; set; }
        public SessionData SessionData { get; set; }
        public ControlDates ControlDates { get; set; }
        /// <summary>Address of the backend service to use from now on (optional).</summary>
        public string ServiceUrl { get; set; }
    }

    /// <summary>
    /// A service's answer: status, messages and up to two data objects.
    /// </summary>
    [KnownType(typeof(SdkInterfaces))]
    public class Response
    {
        public WcfStatus WcfStatus { get; set; }
        public IDictionary<string, object> ResponseParameters { get; set; } = new Dictionary<string, object>();
        public List<StatusData> ResponseStatus { get; set; } = new List<StatusData>();
        public UserControlData UserControl1 { get; set; } = new UserControlData();
        public UserControlData UserControl2 { get; set; } = new UserControlData();
        public SessionData SessionData { get; set; } = new SessionData();
        public ControlDates ControlDates { get; set; } = new ControlDates();
        public ClientType ClientType { get; set; }
    }

    /// <summary>
    /// A data object for a client control, with the control's and the data set's names. The
    /// data objects of this assembly are its known types.
    /// </summary>
    [KnownType(nameof(KnownTypes))]
    public class UserControlData
    {
        private static IEnumerable<Type> KnownTypes()
        {
            return typeof(UserControlData).Assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(DataSet)) && !type.IsAbstract);
        }

        public string ControlName { get; set; } = string.Empty;
        public string DataSetName { get; set; } = string.Empty;
        [JsonConverter(typeof(ControlDataJsonConverter))]
        public object ControlData { get; set; }
    }

    public class StatusData
    {
        public MessageType MessageType { get; set; }
        public string MessageData { get; set; } = string.Empty;
    }

    public class SessionData
    {
        public string ConnectionString { get; set; }
    }

    public class ControlDates
    {
    }
}
