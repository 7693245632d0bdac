using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Obdalia.Int.Pub.Common.Wcf;

namespace LanleTix
{
	/// <summary>
	/// JSON formatter of an operation with one parameter: Newtonsoft.Json reads the posted body and
	/// writes the result. An object whose type differs from the declared one (Request.EventData, the
	/// data objects) carries a "$type" field with its type name, e.g.
	/// "Obdalia.Int.Pub.Common.Events.TxnEventArgs, Obdalia.Int.Pub".
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class DispatchFormatterJsonAttribute : Attribute, IOperationBehavior
	{
		/// <summary>
		/// Settings of both directions. A "$type" may only name a type of the framework or of this
		/// exe, since any page the browser shows can post here.
		/// </summary>
		public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
		{
			TypeNameHandling = TypeNameHandling.Auto,
			SerializationBinder = new FrameworkTypesBinder()
		};

		public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
		{
		}

		public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
		{
		}

		public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
		{
			dispatchOperation.Formatter = new JsonDispatchFormatter(operationDescription);
		}

		public void Validate(OperationDescription operationDescription)
		{
		}

		private class FrameworkTypesBinder : DefaultSerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				Type type = base.BindToType(assemblyName, typeName);
				if (type.Assembly != typeof(Request).Assembly && type.Assembly != typeof(DispatchFormatterJsonAttribute).Assembly)
				{
					throw new JsonSerializationException("Type not allowed: " + type.FullName);
				}
				return type;
			}
		}

		private class JsonDispatchFormatter : IDispatchMessageFormatter
		{
			private readonly OperationDescription _operation;

			public JsonDispatchFormatter(OperationDescription operation)
			{
				_operation = operation;
			}

			public void DeserializeRequest(Message message, object[] parameters)
			{
				// The web encoder hands a JSON body on as JSON-shaped XML; written back through the
				// JSON writer it is the text that was posted.
				MemoryStream json = new MemoryStream();
				using (XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(json, Encoding.UTF8, false))
				{
					writer.WriteNode(message.GetReaderAtBodyContents(), false);
				}
				parameters[0] = JsonConvert.DeserializeObject(Encoding.UTF8.GetString(json.ToArray()),
					_operation.Messages[0].Body.Parts[0].Type, Settings);
			}

			public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
			{
				byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result, Settings));
				Message reply = Message.CreateMessage(messageVersion, _operation.Messages[1].Action,
					JsonReaderWriterFactory.CreateJsonReader(json, XmlDictionaryReaderQuotas.Max));
				reply.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));

				// The headers that the operation set (AddResponseHeaders) go out with the reply.
				HttpResponseMessageProperty http = new HttpResponseMessageProperty();
				WebHeaderCollection headers = WebOperationContext.Current.OutgoingResponse.Headers;
				foreach (string name in headers.AllKeys)
				{
					http.Headers[name] = headers[name];
				}
				http.Headers[HttpResponseHeader.ContentType] = "application/json; charset=utf-8";
				reply.Properties.Add(HttpResponseMessageProperty.Name, http);
				return reply;
			}
		}
	}
}
