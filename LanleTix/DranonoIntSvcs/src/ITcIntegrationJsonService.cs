using System.ServiceModel;
using Obdalia.Int.Pub.Common.Wcf;

namespace LanleTix
{
	/// <summary>
	/// Contract of the JSON service that the browser app calls. The HTTP method, formats and
	/// formatter of each operation are the attributes on TcIntegrationJsonService.
	/// </summary>
	[ServiceContract]
	public interface ITcIntegrationJsonService
	{
		[OperationContract]
		Response ProcessIntegrationRequest(Request request);

		[OperationContract]
		string GetServiceVersion();

		[OperationContract]
		int GetServiceProcess();

		[OperationContract]
		void SetServicePath(string TcWcfServiceAddress);

		[OperationContract]
		void GetOptions();
	}
}
