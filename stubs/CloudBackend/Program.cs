// A stand-in for the cloud backend (see CloudBackendService): hosts it at the Url setting until the
// process is ended.
using System;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using LanleTix.TcWcfServices;

namespace Obdalia.Stubs.CloudBackend
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			// A Key=Value argument overrides the setting of that key.
			Func<string, string> setting = key => args.Where(a => a.StartsWith(key + "=")).Select(a => a.Substring(key.Length + 1))
				.DefaultIfEmpty(ConfigurationManager.AppSettings[key]).First();

			ServiceHost host = new ServiceHost(new CloudBackendService(setting));
			host.AddServiceEndpoint(typeof(ITcWcfService), new BasicHttpBinding
			{
				HostNameComparisonMode = HostNameComparisonMode.Exact,
				MaxReceivedMessageSize = int.MaxValue
			}, setting("Url"));
			host.Open();
			Console.WriteLine("Cloud backend stand-in at {0}", setting("Url"));
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
