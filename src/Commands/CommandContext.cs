/*
 * Mutable state shared by commands: the document, registry, saved selection, conversation and run
 * ids, and cancellation token. It also supplies the backend client, which is the test client when
 * one is set and otherwise a new BackendApiClient on each call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.ChatWindow;
using GH_Plugin.InlineChat.Configuration;
using GH_Plugin.InlineChat.Services;

namespace GH_Plugin.InlineChat.Commands
{
    public class CommandContext
    {
        private object _testBackendClient;

        public bool IsTestMode { get; private set; }

        public void SetTestBackendClient(object testClient)
        {
            _testBackendClient = testClient;
            // Passing null clears the test client and test mode together.
            IsTestMode = testClient != null;
        }

        public dynamic GetBackendClient()
        {
            // A fresh client is built on every call, while the test client is a single shared
            // object. Callers that dispose the result therefore also dispose the test client.
            return _testBackendClient != null ? _testBackendClient : new GH_Plugin.InlineChat.Services.BackendApiClient(null);
        }

        public object GetTestBackendClient() => _testBackendClient;

        public PanelConfiguration PanelConfig => PanelConfiguration.Instance;
        public BackendConfiguration BackendConfig => BackendConfiguration.Instance;

        public string CurrentCommand { get; set; }
        public GH_Document Document { get; set; }
        public Dictionary<string, ICommand> CommandRegistry { get; set; }
        public List<Guid> SavedSelection { get; set; } = new List<Guid>();
        public List<string> AttachedFileIds { get; set; } = new List<string>();
        public bool SkipGuardian { get; set; } = false;
        public IChatOutput ChatOutput { get; set; }
        public string ConversationId { get; set; }
        public string RunId { get; set; }
        public string UserMessageId { get; set; }
        /// <summary>
        /// Defaults to None, so backend calls cannot be cancelled until a token is assigned.
        /// </summary>
        public CancellationToken CancellationToken { get; set; } = CancellationToken.None;

        public CommandContext() {}
    }
}
