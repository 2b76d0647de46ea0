/*
 * Entry point of the plugin. It configures logging and builds a command mapper, then registers
 * methods of the shared request responder as handlers for display contract commands, for session,
 * device and power window-message events, for a messaging contract action and for an app-uninstall
 * request. Incoming events and app requests pass unchanged to a wrapper built around that mapper.
 * The wrapper's replies are returned as they are.
 */
using Evritra.Modern.ImController.ImClient.Plugin;
using Evritra.Modern.Contracts.Display;
using Evritra.Modern.CoreTypes.Events.WindowMessage;
using System;
using System.Threading;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2;
using Evritra.Modern.Utilities.Services.Logging;
namespace Plugin_Display_Common
{
    public class PluginEntry : IPlugin
    {
        private readonly RequestResponder _requestResponder;
        private readonly CommandMapper _commandMapper;
        private readonly PluginEntryWrapper _pluginEntryWrapper;
        public PluginEntry()
        {
            // FileSizeRollOverKb is in kilobytes, so 3 * 1024 gives 3072.
            var conf = new Logger.Configuration
            {

                IsEnabled = true,
                LogIdentifier = "Plugins.GenericDisplayPlugin",
                FileSizeRollOverKb = 3 * 1024 // 3 MB
            };
            // Logging is configured before the responder and mapper are created.
            Logger.Setup(conf);
            // Every handler registered below is a method of this one shared instance.
            _requestResponder = RequestResponder.Instance;
            _commandMapper = new CommandMapper();
            // The wrapper is built from the mapper before any handler is registered on it.
            _pluginEntryWrapper = new PluginEntryWrapper(_commandMapper);

            // Each request handler is keyed by a contract name and a command name; constant names
            // such as CommnadGetCapabilityes are used exactly as the contract library spells them.
            _commandMapper.RegisterRequestCommandHandler(DisplayContractConstants.Get.ContractName, DisplayContractConstants.Get.CommnadGetCapabilityes, _requestResponder.GetCapabilities);
            _commandMapper.RegisterRequestCommandHandler(DisplayContractConstants.Get.ContractName, DisplayContractConstants.Get.CommandNameGetBrightness, _requestResponder.GetBrightness);
            _commandMapper.RegisterRequestCommandHandler(DisplayContractConstants.Get.ContractName, DisplayContractConstants.Get.CommandNameGetSettings, _requestResponder.GetAllSettings);
            _commandMapper.RegisterRequestCommandHandler(DisplayContractConstants.Get.ContractName, DisplayContractConstants.Get.CommandNameGetSettingsChange, _requestResponder.GetSettingsOnSystemChange);
            _commandMapper.RegisterRequestCommandHandler(DisplayContractConstants.Get.ContractName, DisplayContractConstants.Get.CommandNameSetSettings, _requestResponder.HandleSetCommand);
            _commandMapper.RegisterRequestCommandHandler(DisplayContractConstants.Get.ContractName, DisplayContractConstants.Get.CommandNameLaunchDisplayProperty, _requestResponder.LaunchControlPanel);
            _commandMapper.RegisterRequestCommandHandler(DisplayContractConstants.Get.ContractName, DisplayContractConstants.Get.CommandNameGetAverageBrightness, _requestResponder.GetAverageBrightness);
            // Event handlers are keyed by monitor name and trigger name; the three window-message
            // triggers go to the session, device and power responses.
            _commandMapper.RegisterEventHandler(WindowMessageEventConstants.Get.WindowMessageEventMonitorName, WindowMessageEventConstants.Get.WindowMessageSessionTriggerName, _requestResponder.OnSessionChange);
            _commandMapper.RegisterEventHandler(WindowMessageEventConstants.Get.WindowMessageEventMonitorName, WindowMessageEventConstants.Get.WindowMessageDeviceTriggerName, _requestResponder.OnDeviceChange);
             _commandMapper.RegisterEventHandler(WindowMessageEventConstants.Get.WindowMessageEventMonitorName, WindowMessageEventConstants.Get.WindowMessagePowerTriggerName, _requestResponder.ResponseToPowerEvent);
            // This handler is registered under the messaging contract's own constants, not the
            // display contract.
            _commandMapper.RegisterRequestCommandHandler(ContractConstants.Get.ContractName, ContractConstants.Get.CommandNameReceiveMessageAction, _requestResponder.HandleMessageAsync);
            // Uses literal contract and command names instead of constants, so the strings must
            // match the incoming request exactly.
            _commandMapper.RegisterRequestCommandHandler("AppEvents", "Handle-AppUninstall", _requestResponder.AppChanged);
        }

        public string HandleEvent(string eventReaction)
        {
            // Returns whatever string the wrapper produces for the event.
            return _pluginEntryWrapper.HandleEvent(eventReaction);
        }

        private bool TempResponseFunction(string input)
        {
            return true;
        }

        public string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent)
        {
            // Passes the request XML, the caller's response callback and the cancel handle
            // through, and returns the wrapper's result.
            return _pluginEntryWrapper.HandleAppRequest(contractRequestXml, responseFunction, cancelEvent);
        }
    }
}
