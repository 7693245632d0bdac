using System.ServiceModel;

namespace LanleTix
{
	/// <summary>
	/// WCF SOAP Service
	/// </summary>
	[ServiceBehavior(UseSynchronizationContext = false)]
	public class TcIntegrationWcfService : TcIntegrationBaseService, ITcIntegrationWcfService
	{
	}
}
