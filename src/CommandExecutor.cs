using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.GUI.Canvas;
using GH_Plugin.InlineChat.Commands;
using GH_Plugin.InlineChat.Commands.Utilities;
using GH_Plugin.InlineChat.ChatWindow;
using GH_Plugin.InlineChat.GraphNetwork.Core;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat
{
    /// <summary>
    /// Central command dispatcher that routes commands to their respective handlers.
    /// Uses a command registry pattern for extensibility.
    /// </summary>
    public class CommandExecutor
    {
        private readonly CommandContext _context;
        private readonly Dictionary<string, ICommand> _commands;
        private CancellationTokenSource _currentCts;

        public CommandExecutor()
        {
            _context = new CommandContext();
            // Lookups ignore case, so "Ask" and "ask" resolve to the same command.
            _commands = new Dictionary<string, ICommand>(StringComparer.OrdinalIgnoreCase);
            InitializeCommands();
        }

        /// <summary>
        /// Initializes the command registry with all available commands.
        /// </summary>
        private void InitializeCommands()
        {
            RegisterCommand(new AskCommand(_context));
            RegisterCommand(new FeedbackCommand(_context));
            RegisterCommand(new UnitTestCommand(_context));
            RegisterCommand(new BuildCommand(_context));
            RegisterCommand(new RunCommand(_context));
            RegisterCommand(new ExplainCommand(_context));
            RegisterCommand(new ScriptCommand(_context));
            RegisterCommand(new GeneralCommand(_context));
            RegisterCommand(new HelpCommand(_context));
            RegisterCommand(new ConfigCommand(_context));
            RegisterCommand(new TestBackendCommand(_context));
            // The inline panel, help and tutorial teach /edit; it is the build command.
            _commands["edit"] = _commands["build"];

            // Set command registry in context for nested command execution
            _context.CommandRegistry = _commands;
        }

        /// <summary>
        /// Registers a command in the command registry.
        /// </summary>
        private void RegisterCommand(ICommand command)
        {
            // A second registration with the same name replaces the first instead of throwing.
            _commands[command.CommandName] = command;
        }

        /// <summary>
        /// Sets the chat output handler for progress messages.
        /// </summary>
        public void SetChatOutput(IChatOutput chatOutput)
        {
            _context.ChatOutput = chatOutput;
        }

        /// <summary>
        /// Gets the currently executing command name.
        /// </summary>
        public string CurrentCommand => _context.CurrentCommand;

        /// <summary>
        /// Gets or sets the conversation id of the chat window driving this executor.
        /// </summary>
        public string ConversationId
        {
            get => _context.ConversationId;
            set => _context.ConversationId = value;
        }

        /// <summary>
        /// Gets or sets the RunId driving this executor.
        /// </summary>
        public string RunId
        {
            get => _context.RunId;
            set => _context.RunId = value;
        }

        /// <summary>
        /// Gets or sets the id of the user message currently being issued.
        /// </summary>
        public string UserMessageId
        {
            get => _context.UserMessageId;
            set => _context.UserMessageId = value;
        }

        /// <summary>
        /// Ids of files the user attached to the message being issued.
        /// </summary>
        public List<string> AttachedFileIds
        {
            get => _context.AttachedFileIds;
            set => _context.AttachedFileIds = value;
        }

        /// <summary>
        /// Cancels the command currently executing (if any) by cancelling
        /// the command's CancellationToken.
        /// </summary>
        public void CancelCurrent()
        {
            // Cancel can race with the Dispose in ExecuteResolvedCommandAsync's finally block,
            // which raises ObjectDisposedException.
            try { _currentCts?.Cancel(); } catch { /* disposed token source on race */ }
        }

        /// <summary>
        /// Executes a conversation-mode message (ask/build) through the /ask or /build command.
        /// The text has no leading slash.
        /// </summary>
        public Task ExecuteModeAsync(ChatMode mode, string text, GH_Canvas canvas, System.Drawing.PointF? chatLocation = null)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return Task.CompletedTask;
            }

            // Canvas must be non-null here; the document is captured before each run so commands
            // work on the active definition.
            _context.Document = canvas.Document;
            string commandName = mode == ChatMode.Build ? "build" : "ask";
            return ExecuteResolvedCommandAsync(commandName, text.Trim(), canvas, chatLocation);
        }

        /// <summary>
        /// Executes a slash command.
        /// </summary>
        public Task ExecuteCommandAsync(string command, GH_Canvas canvas, System.Drawing.PointF? chatLocation = null)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return Task.CompletedTask;
            }

            _context.Document = canvas.Document;

            // Parse command and arguments
            command = command.Trim();
            string commandName;
            string arguments;

            if (command.StartsWith("/"))
            {
                command = command.Substring(1); // Remove leading slash
                // The split is limited to 2, so everything after the first space stays as the
                // arguments; for example "/ask make a box" gives "ask" and "make a box".
                var parts = command.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                commandName = parts.Length > 0 ? parts[0].ToLower() : "";
                arguments = parts.Length > 1 ? parts[1] : "";
            }
            else
            {
                if (_context.ChatOutput != null)
                {
                    _context.ChatOutput.AddMessage(new ChatMessage(MessageRole.System, "Please prefix your message with a slash command — try `/ask` or `/build` followed by your prompt."));
                    // Signalling completion tells the chat window that input has ended, even
                    // though nothing was executed.
                    _context.ChatOutput.OnCommandComplete(false, null);
                }
                return Task.CompletedTask;
            }

            return ExecuteResolvedCommandAsync(commandName, arguments, canvas, chatLocation);
        }

        private async Task ExecuteResolvedCommandAsync(string commandName, string arguments, GH_Canvas canvas, System.Drawing.PointF? chatLocation)
        {
            _context.CurrentCommand = commandName;
            // The static methods answer to this executor's output: its chat, or canvas panels.
            CommandUtilities.ActiveChatOutput = _context.ChatOutput;

            // Create a cancellation token for this command execution
            _currentCts?.Dispose();
            _currentCts = new CancellationTokenSource();
            _context.CancellationToken = _currentCts.Token;

            try
            {
                if (_commands.TryGetValue(commandName, out var command))
                {
                    // Check if command is enabled
                    if (!command.IsEnabled)
                    {
                        // Disabled commands answer exactly like unknown ones, so their existence
                        // is not shown to the user.
                        ExecuteUnknownCommand(commandName, canvas, chatLocation);
                        return;
                    }

                    // Check if command requires backend authentication
                    if (command.RequiresBackend && !GH_Plugin.InlineChat.Authentication.AuthenticationManager.Instance.IsConfigured)
                    {
                        // Show login message and trigger authentication
                        if (_context.ChatOutput != null)
                        {
                            _context.ChatOutput.AddMessage(new ChatMessage(MessageRole.System, "Please log in to use this command."));
                            _context.ChatOutput.OnCommandComplete(false, null);
                            // The message and completion are sent before the login view is shown,
                            // so the chat is not left waiting on a running command.
                            _context.ChatOutput.ShowLoginView();
                            return;
                        }
                        DevelopmentLogger.LogWarning("CommandExecutor", "Authentication required but no chat output available. Cannot show login.");
                        return;
                    }

                    CommandUtilities.CommandFailed = false;
                    await command.ExecuteAsync(canvas, arguments, chatLocation);
                    Tutorial.TutorialManager.Instance.OnCommandExecuted("/" + commandName + " " + arguments, !CommandUtilities.CommandFailed);
                    return;
                }

                // Command not found
                ExecuteUnknownCommand(commandName, canvas, chatLocation);
            }
            catch (OperationCanceledException)
            {
                DevelopmentLogger.LogInfo("CommandExecutor", $"Command cancelled by user: {commandName}");
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("CommandExecutor", ex, $"Error executing command: {commandName}");
                CommandUtilities.CreatePanelWithMessage(
                    canvas,
                    "❌ Error executing command:\n" + ex.Message,
                    "Error",
                    chatLocation,
                    _context.CurrentCommand
                );
            }
            finally
            {
                // Clearing the source here makes CancelCurrent do nothing once the command has
                // finished.
                _currentCts?.Dispose();
                _currentCts = null;
            }
        }

        /// <summary>
        /// Executes the unknown command handler.
        /// </summary>
        private void ExecuteUnknownCommand(string command, GH_Canvas canvas, System.Drawing.PointF? chatLocation = null)
        {
            var message = "Unknown command: '" + command + "'";
            CommandUtilities.CreatePanelWithMessage(canvas, message, null, chatLocation, _context.CurrentCommand);
        }

        /// <summary>
        /// Executes /init internally (not via command text).
        /// </summary>
        public async Task ExecuteInitInternalAsync(GH_Canvas canvas, string arguments = "", System.Drawing.PointF? chatLocation = null)
        {
            // "init" is never registered in InitializeCommands, so this call does nothing unless
            // another registration adds it.
            if (_commands.TryGetValue("init", out var command))
            {
                await command.ExecuteAsync(canvas, arguments, chatLocation);
            }
        }

        /// <summary>
        /// Builds the graph network of the current definition internally (not via command text).
        /// Returns the graph network for use by automatic workflows.
        /// </summary>
        /// <param name="canvas">The active Grasshopper canvas</param>
        /// <param name="arguments">Build arguments passed to the graph network builder</param>
        /// <param name="chatLocation">Optional chat location</param>
        /// <returns>The built DefinitionGraphNetwork, or null if build failed or no document</returns>
        public Task<DefinitionGraphNetwork> ExecuteGraphInternalAsync(
            GH_Canvas canvas,
            string arguments = "",
            System.Drawing.PointF? chatLocation = null)
        {
            DefinitionGraphNetwork graphNetwork = null;

            var doc = canvas.Document;
            if (doc == null)
                return Task.FromResult(graphNetwork);

            try
            {
                // Build with command defaults
                var builder = new GraphNetworkBuilder(doc, GraphNetworkBuildConfig.Minimal);
                
                // Check for selected objects
                var selectedObjects = doc.SelectedObjects().ToList();
                // An empty selection is passed through as is, and the builder decides what scope
                // that means.
                graphNetwork = builder.Build(arguments, selectedObjects);

            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("CommandExecutor", ex, "Internal graph command failed");
            }

            return Task.FromResult(graphNetwork);
        }
    }
}
