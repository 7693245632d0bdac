using System.ServiceModel;

namespace LanleTix.TcIntegrationWcfService
{
    /// <summary>
    /// The SOAP contract that the helper serves at {LocalUrl}:{port}/TcIntegrationWcfService.
    /// </summary>
    [ServiceContract]
    public interface ITcIntegrationWcfService
    {
        [OperationContract]
        int GetServiceProcess();
    }

    /// <summary>
    /// The client of the helper's SOAP endpoint; the binding comes from the named endpoint of the service's config.
    /// </summary>
    public class TcIntegrationWcfServiceClient : ClientBase<ITcIntegrationWcfService>, ITcIntegrationWcfService
    {
        public TcIntegrationWcfServiceClient(string endpointConfigurationName, EndpointAddress remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        /// <summary>
        /// The process ID of the helper that answers.
        /// </summary>
        public int GetServiceProcess()
        {
            return Channel.GetServiceProcess();
        }
    }
}
