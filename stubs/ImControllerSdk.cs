// Stand-in for the ImController SDK's plug-in side (not this project's code): the plug-in interface,
// the dispatch of requests and events to the plug-in's handlers, the request and response models,
// the XML serializer, the log and the event preference. Only the members the plug-in uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.ImController.ImClient.Models
{
    public class ContractCommand
    {
        public string Name { get; set; }
        public string Parameter { get; set; }
    }

    public class ContractRequest
    {
        public string Name { get; set; }
        public ContractCommand Command { get; set; }
    }

    public class ResponseData
    {
        public string DataType { get; set; }
        public string Data { get; set; }
    }

    public class ContractResponse
    {
        public string ContractVersion { get; set; }
        public ResponseData Response { get; set; }
    }

    public class BrokerResponseTask
    {
        public BrokerResponseTask() { }

        public BrokerResponseTask(string response, bool isComplete, int percentageComplete)
        {
            ContractResponse = new ContractResponse { Response = new ResponseData { Data = response } };
            IsComplete = isComplete;
            PercentageComplete = percentageComplete;
        }

        public int KeepAliveMinutes { get; set; }
        public bool IsComplete { get; set; }
        public int PercentageComplete { get; set; }
        public ContractResponse ContractResponse { get; set; }
    }

    public class EventReaction
    {
        public string MonitorName { get; set; }
        public string TriggerName { get; set; }
        public string Parameter { get; set; }
    }

    public class EventResponse
    {
        public int KeepAliveMinutes { get; set; }
        public string Data { get; set; }
    }
}

namespace Evritra.Modern.ImController.ImClient.Plugin
{
    public interface IPlugin
    {
        string HandleEvent(string eventReaction);
        string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent);
    }

    public delegate Task<BrokerResponseTask> RequestCommandHandler(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken);
    public delegate Task<EventResponse> EventReactionHandler(EventReaction reaction);

    public class CommandMapper
    {
        private readonly Dictionary<string, RequestCommandHandler> _requestHandlers = new Dictionary<string, RequestCommandHandler>();
        private readonly Dictionary<string, EventReactionHandler> _eventHandlers = new Dictionary<string, EventReactionHandler>();

        public void RegisterRequestCommandHandler(string contractName, string commandName, RequestCommandHandler handler)
        {
            _requestHandlers[contractName + "/" + commandName] = handler;
        }

        public void RegisterEventHandler(string monitorName, string triggerName, EventReactionHandler handler)
        {
            _eventHandlers[monitorName + "/" + triggerName] = handler;
        }

        internal RequestCommandHandler FindRequestHandler(string contractName, string commandName)
        {
            _requestHandlers.TryGetValue(contractName + "/" + commandName, out var handler);
            return handler;
        }

        internal EventReactionHandler FindEventHandler(string monitorName, string triggerName)
        {
            _eventHandlers.TryGetValue(monitorName + "/" + triggerName, out var handler);
            return handler;
        }
    }

    // Turns the service's XML into calls of the registered handlers and their results back into XML.
    // A request or event that has no handler, or whose handler fails, is answered with a message saying so.
    public class PluginEntryWrapper
    {
        private readonly CommandMapper _mapper;

        public PluginEntryWrapper(CommandMapper mapper)
        {
            _mapper = mapper;
        }

        public string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent)
        {
            BrokerResponseTask response;
            try
            {
                var request = Serializer.Deserialize<ContractRequest>(contractRequestXml);
                var handler = _mapper.FindRequestHandler(request.Name, request.Command?.Name);
                if (handler == null)
                {
                    response = Failure($"No handler for contract '{request.Name}' command '{request.Command?.Name}'");
                }
                else
                {
                    var cancellation = new CancellationTokenSource();
                    var registration = ThreadPool.RegisterWaitForSingleObject(cancelEvent, (state, timedOut) => cancellation.Cancel(), null, Timeout.Infinite, true);
                    try
                    {
                        response = handler(request, responseFunction, cancellation.Token).GetAwaiter().GetResult();
                    }
                    finally
                    {
                        registration.Unregister(null);
                    }
                }
            }
            catch (Exception e)
            {
                response = Failure("Request failed: " + e.Message);
            }
            return Serializer.Serialize(response);
        }

        public string HandleEvent(string eventReaction)
        {
            EventResponse response;
            try
            {
                var reaction = Serializer.Deserialize<EventReaction>(eventReaction);
                var handler = _mapper.FindEventHandler(reaction.MonitorName, reaction.TriggerName);
                response = handler == null
                    ? new EventResponse { Data = $"No handler for monitor '{reaction.MonitorName}' trigger '{reaction.TriggerName}'" }
                    : handler(reaction).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Event failed: " + e);
                response = new EventResponse { Data = "Event failed: " + e.Message };
            }
            return Serializer.Serialize(response);
        }

        private static BrokerResponseTask Failure(string message)
        {
            Logger.Log(Logger.LogSeverity.Error, message);
            return new BrokerResponseTask(message, true, 100);
        }
    }

    // Keeps the plug-in's choice of receiving events from the service.
    public class PluginManager
    {
        public enum PluginEventPreference { Opt_In, Opt_Out }

        private static readonly PluginManager _instance = new PluginManager();

        public static PluginManager GetInstance() => _instance;

        public string PluginName { get; private set; }
        public PluginEventPreference EventPreference { get; private set; }

        public void Setup(string pluginName)
        {
            PluginName = pluginName;
        }

        public void SetEventPreference(PluginEventPreference preference)
        {
            EventPreference = preference;
            Logger.Log(Logger.LogSeverity.Info, $"Event preference of {PluginName}: {preference}");
        }
    }
}

namespace Evritra.Modern.Utilities.Services
{
    public static class Serializer
    {
        private static readonly XmlSerializerNamespaces NoNamespaces = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });

        public static string Serialize<T>(T value)
        {
            var text = new StringWriter();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value, NoNamespaces);
            }
            return text.ToString();
        }

        public static T Deserialize<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}

namespace Evritra.Modern.Utilities.Services.Logging
{
    // Appends to <LogIdentifier>.log in the working folder; past FileSizeRollOverKb the file moves to <LogIdentifier>.log.1.
    public static class Logger
    {
        public enum LogSeverity { Error, Warning, Info, Information }

        public class Configuration
        {
            public bool IsEnabled { get; set; }
            public string LogIdentifier { get; set; }
            public int FileSizeRollOverKb { get; set; }
        }

        private static readonly object Sync = new object();
        private static Configuration _configuration;

        public static void Setup(Configuration configuration)
        {
            _configuration = configuration;
        }

        public static void Log(LogSeverity severity, string message)
        {
            var configuration = _configuration;
            if (configuration == null || !configuration.IsEnabled)
            {
                return;
            }
            lock (Sync)
            {
                var path = configuration.LogIdentifier + ".log";
                var file = new FileInfo(path);
                if (file.Exists && file.Length > configuration.FileSizeRollOverKb * 1024L)
                {
                    File.Delete(path + ".1");
                    file.MoveTo(path + ".1");
                }
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {severity} {message}{Environment.NewLine}");
            }
        }
    }
}
