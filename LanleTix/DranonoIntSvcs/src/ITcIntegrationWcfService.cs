using System.ServiceModel;

namespace LanleTix
{
	/// <summary>
	/// Contract of the SOAP service that the Windows service calls to learn the helper's process id.
	/// </summary>
	[ServiceContract]
	public interface ITcIntegrationWcfService
	{
		[OperationContract]
		int GetServiceProcess();
	}
}
