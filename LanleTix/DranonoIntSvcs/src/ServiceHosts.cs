using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;

namespace LanleTix
{
	/// <summary>
	/// Hosts the helper's local services at {LocalUrl}:{port}: TcIntegrationJsonService (JSON, for
	/// the browser app) and TcIntegrationWcfService (SOAP, for the Windows service).
	/// </summary>
	public static class ServiceHosts
	{
		private static ServiceHost _jsonHost;
		private static ServiceHost _wcfHost;

		/// <summary>
		/// Opens both services and returns the state for the Status window: "Running", or
		/// "Stopped: " and why.
		/// </summary>
		public static string Open(string localUrl, int port)
		{
			try
			{
				// Mono's MessageBox (the Sdk's prompts) is a managed form: shown on a service thread it would
				// leave a WinForms synchronization context there, which no loop pumps, and a later request's
				// backend call on that thread would hang.
				System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
				// Exact host names: the listeners take the LocalUrl's host only.
				WebHttpBinding webBinding = new WebHttpBinding { HostNameComparisonMode = HostNameComparisonMode.Exact, MaxReceivedMessageSize = int.MaxValue };
				webBinding.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
				_jsonHost = new WebServiceHost(typeof(TcIntegrationJsonService));
				_jsonHost.AddServiceEndpoint(typeof(ITcIntegrationJsonService), webBinding, string.Format("{0}:{1}/TcIntegrationJsonService", localUrl, port))
					.Behaviors.Add(new WebHttpBehavior { DefaultOutgoingResponseFormat = WebMessageFormat.Json });
				_jsonHost.Open();

				_wcfHost = new ServiceHost(typeof(TcIntegrationWcfService));
				_wcfHost.AddServiceEndpoint(typeof(ITcIntegrationWcfService), new BasicHttpBinding { HostNameComparisonMode = HostNameComparisonMode.Exact },
					string.Format("{0}:{1}/TcIntegrationWcfService", localUrl, port));
				_wcfHost.Open();

				DranonoIntSvcLog.LogMessage(string.Format("Services opened at {0}:{1}", localUrl, port), EventLogEntryType.Information, 2000);
				return "Running";
			}
			catch (Exception ex)
			{
				DranonoIntSvcLog.LogMessage(ex.ToString(), EventLogEntryType.Error, 2001, false);
				Close();
				return "Stopped: " + ex.Message;
			}
		}

		/// <summary>
		/// Closes both services.
		/// </summary>
		public static void Close()
		{
			foreach (ServiceHost host in new[] { _jsonHost, _wcfHost })
			{
				if (host != null && host.State == CommunicationState.Opened)
				{
					host.Close();
				}
				else if (host != null)
				{
					host.Abort();
				}
			}
			_jsonHost = null;
			_wcfHost = null;
		}
	}
}
