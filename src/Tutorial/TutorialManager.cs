/*
 * Runs a step-by-step onboarding for four slash commands on a Grasshopper canvas through one
 * shared manager. That manager holds the current mode, the step, the target document and canvas,
 * and a reference to every object it places. StartTutorial picks a mode, writes a welcome panel
 * and, for script, explain and ask, prebuilds a small definition. OnInlineChatOpened then moves
 * the run from waiting for Shift+/ to waiting for one specific command. Typed commands are checked
 * by ValidateCommand, whose message ShowError can put in the panel; after a successful run,
 * OnCommandExecuted adds canned components or panels and completes the tutorial. ExitTutorial
 * removes the instruction panel and clears all state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino.Geometry;
using GH_Plugin.InlineChat.SDK.Mappers;

namespace GH_Plugin.InlineChat.Tutorial
{
    /// <summary>
    /// Singleton manager for interactive tutorial
    /// Integrates with CommandPanel to provide guided onboarding experience
    /// </summary>
    public class TutorialManager
    {
        /// <summary>
        /// Guards only the first creation of the shared instance in Instance. No other member takes
        /// this lock, so calls to the tutorial methods are not serialized against each other.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Log sends entries under LOG_CATEGORY with a state snapshot attached. The creation and
        /// editor helpers further down call the logger directly with LOGGER_NAME and attach no
        /// snapshot.
        /// </summary>
        private const string LOG_CATEGORY = "Tutorial";
        private const string LOGGER_NAME = "TutorialManager";

        /// <summary>
        /// Created lazily by Instance and never reset, so one manager and its fields outlive every
        /// individual tutorial run.
        /// </summary>
        private static TutorialManager _instance;
        /// <summary>
        /// The single panel that carries step instructions and error text. CreateInstructionPanel
        /// sets it, UpdateInstructionPanel rewrites or recreates it, and ExitTutorial is the only
        /// place that removes it from the document.
        /// </summary>
        private GH_Panel _instructionPanel;
        /// <summary>
        /// Document and canvas stored by StartTutorial. RefreshContextIfNeeded may fill or replace
        /// them later, and ExitTutorial clears both.
        /// </summary>
        private GH_Document _document;
        private GH_Canvas _canvas;
        /// <summary>
        /// Canvas-space anchor computed once per start. Every instruction panel, prebuilt component
        /// and response panel is laid out at a fixed offset from it.
        /// </summary>
        private PointF _panelPosition;
        /// <summary>
        /// Hexagon-mode objects. The first /edit step adds the sides slider and Polygon, and the
        /// second adds the distance slider, Unit Z and Move. CreateMoveComponents reads
        /// _polygonComponent from the first step to wire the polygon into Move.
        /// </summary>
        private IGH_DocumentObject _polygonComponent;
        private GH_NumberSlider _sidesSlider;
        private IGH_DocumentObject _moveComponent;
        private IGH_DocumentObject _unitZComponent;
        private GH_NumberSlider _distanceSlider;
        /// <summary>
        /// Script-mode objects: the C# component that receives injected code and the two sliders
        /// wired to its first two inputs.
        /// </summary>
        private IGH_Component _scriptComponent;
        private GH_NumberSlider _sidesInputSlider;
        private GH_NumberSlider _heightInputSlider;
        /// <summary>
        /// Explain-mode objects: Radius and Segments sliders feeding a Polygon, then Move and
        /// Scale, plus the canned explanation panel.
        /// </summary>
        private GH_NumberSlider _radiusSlider;
        private GH_NumberSlider _segmentsSlider;
        private IGH_Component _polygonExplainComponent;
        private IGH_Component _moveExplainComponent;
        private IGH_Component _scaleExplainComponent;
        private GH_Panel _explanationPanel;
        /// <summary>
        /// Ask-mode objects, built like the explain chain but without Scale, plus the canned
        /// response panel. Here the polygon reaches Move through its second output.
        /// </summary>
        private GH_NumberSlider _askRadiusSlider;
        private GH_NumberSlider _askSegmentsSlider;
        private IGH_Component _askPolygonComponent;
        private IGH_Component _askMoveComponent;
        private GH_Panel _askResponsePanel;
        /// <summary>
        /// The mode selects the welcome text, the prebuilt definition and the expected command. The
        /// step records progress, and IsActive is derived from the step alone.
        /// </summary>
        private TutorialMode _currentMode = TutorialMode.None;
        private TutorialStep _currentStep = TutorialStep.NotStarted;

        /// <summary>
        /// Shared logging path that adds a snapshot of the step, activity and whether document,
        /// canvas and panel are set. A caller's dictionary is filled in place, so any caller keys
        /// with these names are overwritten. A null dictionary gets a fresh one.
        /// </summary>
        private void Log(string level, string method, string message, Dictionary<string, object> data = null)
        {
            var logData = data ?? new Dictionary<string, object>();
            logData["CurrentStep"] = _currentStep.ToString();
            logData["IsActive"] = IsActive;
            logData["HasDocument"] = _document != null;
            logData["HasCanvas"] = _canvas != null;
            logData["HasPanel"] = _instructionPanel != null;
            
            // Without global::, InlineChat here would bind to the enclosing GH_Plugin.InlineChat
            // namespace, so the prefix reaches the root-level logger namespace.
            global::InlineChat.Logging.DevelopmentLogger.LogImmediate(
                LOG_CATEGORY,
                level,
                $"TutorialManager.{method}",
                message,
                logData
            );
        }

        /// <summary>
        /// These four wrappers differ only in the level string they pass to Log.
        /// </summary>
        private void LogInfo(string method, string message, Dictionary<string, object> data = null)
        {
            Log("INFO", method, message, data);
        }

        private void LogWarning(string method, string message, Dictionary<string, object> data = null)
        {
            Log("WARNING", method, message, data);
        }

        private void LogError(string method, string message, Dictionary<string, object> data = null)
        {
            Log("ERROR", method, message, data);
        }

        private void LogDebug(string method, string message, Dictionary<string, object> data = null)
        {
            Log("DEBUG", method, message, data);
        }
        /// <summary>
        /// Lazily creates the single manager with a double check. The unlocked test keeps later
        /// reads cheap, and the second test under the lock stops two threads that both saw null
        /// from each building an instance.
        /// </summary>
        public static TutorialManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new TutorialManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Private, so Instance is the only way to get the manager. Nothing is set here; mode None
        /// and step NotStarted come from the field initializers.
        /// </summary>
        private TutorialManager()
        {
        }

        /// <summary>
        /// True only while a run sits between its first and last step. At NotStarted or Complete,
        /// ValidateCommand accepts every command and OnCommandExecuted does nothing.
        /// </summary>
        public bool IsActive => _currentStep != TutorialStep.NotStarted && _currentStep != TutorialStep.Complete;
        public TutorialStep CurrentStep => _currentStep;

        /// <summary>
        /// Begins a run in the given mode, Hexagon by default. A missing document or canvas aborts
        /// before any state changes. Otherwise any running tutorial is exited, the context and mode
        /// are stored, and the step becomes WaitingForShiftSlash. The anchor is then computed and
        /// the mode's panel and components are placed.
        /// </summary>
        public void StartTutorial(GH_Document document, GH_Canvas canvas, TutorialMode mode = TutorialMode.Hexagon)
        {
            // Logged before validation, so even a rejected start leaves a record; -1 stands for a
            // missing document in the object count.
            LogInfo("StartTutorial", "StartTutorial called", new Dictionary<string, object>
            {
                ["DocProvided"] = document != null,
                ["CanvasProvided"] = canvas != null,
                ["DocObjectCount"] = document?.ObjectCount ?? -1,
                ["Mode"] = mode.ToString()
            });

            if (document == null || canvas == null)
            {
                LogWarning("StartTutorial", "Document or canvas is null - cannot start tutorial");
                return;
            }

            // Exiting an active run removes its instruction panel and clears every reference
            // before the new context is stored in the fields below.
            if (IsActive)
            {
                LogInfo("StartTutorial", "Tutorial already active, exiting first before restart");
                ExitTutorial();
            }

            // Kept only for the transition log, since the step is overwritten on the next lines.
            var previousStep = _currentStep;
            _document = document;
            _canvas = canvas;
            _currentMode = mode;
            _currentStep = TutorialStep.WaitingForShiftSlash;
            
            LogInfo("StartTutorial", "State transition completed", new Dictionary<string, object>
            {
                ["PreviousStep"] = previousStep.ToString(),
                ["NewStep"] = _currentStep.ToString()
            });

            // Must run after _canvas is set and before any creation call, because the panel and
            // every prebuilt component take their positions from _panelPosition.
            CalculatePanelPosition();
            LogDebug("StartTutorial", $"Panel position calculated: ({_panelPosition.X}, {_panelPosition.Y})");

            // Each mode writes its own welcome panel, and the script, explain and ask modes also
            // prebuild the definition the user will select. A mode outside these four leaves the
            // step at WaitingForShiftSlash with no panel or components.
            if (mode == TutorialMode.Hexagon)
            {
                LogInfo("StartTutorial", "Creating instruction panel with welcome message");
                CreateInstructionPanel(
                    "Welcome to the Ant Tutorial!\n" +
                    "(visit https://tutorials.example/ for video tutorials)\n\n" +
                    "This tutorial will guide you through using the /edit command to create components on the Grasshopper canvas. This can be extended to other slash commands as well.\n\n" +
                    "Press Shift+/ to open the inline command panel."
                );
            }
            else if (mode == TutorialMode.Script)
            {
                // The panel comes first, so when the script setup below fails and only logs, the
                // instructions are still on the canvas.
                LogInfo("StartTutorial", "Creating instruction panel with script welcome message");
                CreateInstructionPanel(
                    "=== /script Command Tutorial ===\n" +
                    "(visit https://tutorials.example/ for video tutorials)\n\n" +
                    "Introduction:\n" +
                    "This tutorial demonstrates using the /script command to generate code. We'll create a tower geometry in a C# script component.\n\n" +
                    "General Guidelines:\n" +
                    "• Add a script component (C# or Python)\n" +
                    "• Connect input parameters and set Type Hints/Access (item/list/tree)\n" +
                    "• Select the script component\n" +
                    "• Execute the /script command with your requirements\n\n" +
                    "Current Setup:\n" +
                    "A C# script component has been created with connected inputs:\n" +
                    "  - BasePolygon slider (number of sides)\n" +
                    "  - Height slider (tower height)\n" +
                    "The script editor shows the component's initial default code.\n\n" +
                    "Steps:\n" +
                    "1. Close the script editor\n" +
                    "2. Select the C# component\n" +
                    "3. Press Shift+/ to open the command panel\n" +
                    "4. Enter:\n" +
                    "   /script create a tower with the given inputs"
                );
                // Create script tutorial components
                CreateScriptTutorialComponents();
            }
            else if (mode == TutorialMode.Explain)
            {
                LogInfo("StartTutorial", "Creating instruction panel with explain welcome message");
                CreateInstructionPanel(
                    "=== /explain Command Tutorial ===\n" +
                    "(visit https://tutorials.example/ for video tutorials)\n\n" +
                    "Introduction:\n" +
                    "This tutorial demonstrates using the /explain command to understand Grasshopper definitions. We'll explain a simple geometric transformation definition.\n\n" +
                    "General Guidelines:\n" +
                    "• Select the components you want to understand\n" +
                    "• Press Shift+/ and enter /explain\n" +
                    "• The AI analyzes the selected definition and provides a detailed explanation\n\n" +
                    "Command Variations:\n" +
                    "  /explain - Basic explanation of selected components\n" +
                    "  /explain <prompt> - Targeted explanation (e.g., \"explain the data flow\")\n" +
                    "  /explain --save - Save explanation to a panel\n" +
                    "  /explain --save <prompt> - Save targeted explanation\n\n" +
                    "Steps:\n" +
                    "1. Select ALL components (sliders, Polygon, Move, Scale)\n" +
                    "2. Press Shift+/ to open the command panel\n" +
                    "3. Enter:\n" +
                    "   /explain"
                );
                // Create explain tutorial components
                CreateExplainTutorialComponents();
            }
            else if (mode == TutorialMode.Ask)
            {
                LogInfo("StartTutorial", "Creating instruction panel with ask welcome message");
                CreateInstructionPanel(
                    "=== /ask Command Tutorial ===\n" +
                    "(visit https://tutorials.example/ for video tutorials)\n\n" +
                    "Introduction:\n" +
                    "This tutorial demonstrates using the /ask command to get help, planning, and design suggestions for Grasshopper. We'll diagnose and fix an error in a definition.\n\n" +
                    "General Guidelines:\n" +
                    "• Select the components you need help with\n" +
                    "• Press Shift+/ and enter /ask followed by your question\n" +
                    "• The AI analyzes the selected definition and provides targeted help\n\n" +
                    "Command Variations:\n" +
                    "  /ask <question> - Ask any question about your definition\n" +
                    "  /ask how to fix this? - Get help fixing errors\n" +
                    "  /ask why is this not working? - Understand issues\n\n" +
                    "Current Setup:\n" +
                    "A definition has been created with an error. We'll use the /ask command to get AI help fixing it.\n\n" +
                    "Steps:\n" +
                    "1. Select ALL components (Radius slider, Segments slider, Polygon, and Move)\n" +
                    "2. Press Shift+/ to open the command panel\n" +
                    "3. Enter:\n" +
                    "   /ask how to fix this?"
                );
                // Create ask tutorial components with intentional error
                CreateAskTutorialComponents();
            }
            
            LogInfo("StartTutorial", "Tutorial started successfully - waiting for user to press Shift+/");
        }

        /// <summary>
        /// Removes only the instruction panel, then resets mode, step, context and every object
        /// reference. It can be called when nothing is running: with no panel or document it logs,
        /// and the reset still runs.
        /// </summary>
        public void ExitTutorial()
        {
            var previousStep = _currentStep;
            LogInfo("ExitTutorial", $"Exiting tutorial from step: {previousStep}");
            
            // Do not remove any existing tutorial components - only reset panel and state
            if (_instructionPanel != null && _document != null)
            {
                try
                {
                    // The user may already have deleted the panel from the canvas, so membership
                    // is checked before RemoveObject. Either way the reference is dropped below.
                    if (_document.Objects.Contains(_instructionPanel))
                    {
                        _document.RemoveObject(_instructionPanel, false);
                        LogInfo("ExitTutorial", "Instruction panel removed from document");
                    }
                    else
                    {
                        LogWarning("ExitTutorial", "Panel reference exists but panel not in document");
                    }
                }
                catch (Exception ex)
                {
                    // A failed removal is logged and not rethrown, so the state reset after this
                    // block always runs.
                    LogError("ExitTutorial", $"Error removing panel: {ex.Message}");
                }
                _instructionPanel = null;
            }
            else
            {
                LogDebug("ExitTutorial", "No panel to remove", new Dictionary<string, object>
                {
                    ["PanelWasNull"] = _instructionPanel == null,
                    ["DocumentWasNull"] = _document == null
                });
            }

            // Returning to NotStarted makes IsActive false at once, so later ValidateCommand and
            // OnCommandExecuted calls pass through. Clearing every object reference keeps later
            // steps from acting on objects from the ended run.
            _currentStep = TutorialStep.NotStarted;
            _currentMode = TutorialMode.None;
            _document = null;
            _canvas = null;
            _polygonComponent = null;
            _sidesSlider = null;
            _moveComponent = null;
            _unitZComponent = null;
            _distanceSlider = null;
            _scriptComponent = null;
            _sidesInputSlider = null;
            _heightInputSlider = null;
            _radiusSlider = null;
            _segmentsSlider = null;
            _polygonExplainComponent = null;
            _moveExplainComponent = null;
            _scaleExplainComponent = null;
            _explanationPanel = null;
            _askRadiusSlider = null;
            _askSegmentsSlider = null;
            _askPolygonComponent = null;
            _askMoveComponent = null;
            _askResponsePanel = null;

            // The active canvas is used because _canvas was just cleared; the redraw drops the
            // removed panel from view.
            if (Instances.ActiveCanvas != null)
            {
                Instances.ActiveCanvas.Refresh();
            }
            
            LogInfo("ExitTutorial", "Tutorial exit completed - all state reset");
        }

        /// <summary>
        /// Handles Shift+/ and acts only at WaitingForShiftSlash. It refreshes the context, moves
        /// to the mode's command step and rewrites the panel with the exact command to type. At any
        /// other step it only logs why, so opening the command panel again later does not rewind
        /// progress.
        /// </summary>
        public void OnInlineChatOpened()
        {
            LogInfo("OnInlineChatOpened", "Method called - user pressed Shift+/", new Dictionary<string, object>
            {
                ["ExpectedStep"] = TutorialStep.WaitingForShiftSlash.ToString(),
                ["ActualStep"] = _currentStep.ToString(),
                ["StepMatches"] = _currentStep == TutorialStep.WaitingForShiftSlash
            });

            if (_currentStep == TutorialStep.WaitingForShiftSlash)
            {
                LogInfo("OnInlineChatOpened", "Step matches - advancing tutorial state");
                
                LogDebug("OnInlineChatOpened", "Checking context validity before RefreshContextIfNeeded", new Dictionary<string, object>
                {
                    ["DocumentBeforeRefresh"] = _document != null,
                    ["CanvasBeforeRefresh"] = _canvas != null,
                    ["PanelBeforeRefresh"] = _instructionPanel != null
                });
                
                // The stored canvas may have lost its window handle since the start, so it is
                // replaced by the active one before the panel is rewritten.
                RefreshContextIfNeeded();
                
                LogDebug("OnInlineChatOpened", "Context after RefreshContextIfNeeded", new Dictionary<string, object>
                {
                    ["DocumentAfterRefresh"] = _document != null,
                    ["CanvasAfterRefresh"] = _canvas != null,
                    ["CanvasHandleCreated"] = _canvas?.IsHandleCreated ?? false
                });
                
                var previousStep = _currentStep;
                
                // Only the step for the stored mode is set. With an unrecognised mode the step
                // stays WaitingForShiftSlash and the panel is left as it was.
                if (_currentMode == TutorialMode.Hexagon)
                {
                    _currentStep = TutorialStep.WaitingForHexagonCommand;
                    UpdateInstructionPanel(
                        "Type the following command and press Enter:\n\n" +
                        "/edit Create a hexagon\n\n" +
                        "This will create a Polygon component with 6 sides."
                    );
                }
                else if (_currentMode == TutorialMode.Script)
                {
                    _currentStep = TutorialStep.WaitingForScriptCommand;
                    UpdateInstructionPanel(
                        "Type the following command and press Enter:\n\n" +
                        "/script create a tower with the given inputs\n\n" +
                        "Make sure the C# component is selected."
                    );
                }
                else if (_currentMode == TutorialMode.Explain)
                {
                    _currentStep = TutorialStep.WaitingForExplainCommand;
                    UpdateInstructionPanel(
                        "Select all components on the canvas and type:\n\n" +
                        "/explain\n\n" +
                        "Make sure all components are selected."
                    );
                }
                else if (_currentMode == TutorialMode.Ask)
                {
                    _currentStep = TutorialStep.WaitingForAskCommand;
                    UpdateInstructionPanel(
                        "Select all components on the canvas and type:\n\n" +
                        "/ask how to fix this?\n\n" +
                        "Make sure all components are selected."
                    );
                }
                
                LogInfo("OnInlineChatOpened", "State advanced - calling UpdateInstructionPanel", new Dictionary<string, object>
                {
                    ["PreviousStep"] = previousStep.ToString(),
                    ["NewStep"] = _currentStep.ToString()
                });
                LogInfo("OnInlineChatOpened", "Successfully advanced to WaitingForHexagonCommand");
            }
            else
            {
                // The reason checks NotStarted, then Complete, and otherwise assumes the run is at
                // a later step.
                LogDebug("OnInlineChatOpened", "Step does not match WaitingForShiftSlash - no action taken", new Dictionary<string, object>
                {
                    ["Reason"] = _currentStep == TutorialStep.NotStarted ? "Tutorial not started" : 
                                 _currentStep == TutorialStep.Complete ? "Tutorial already complete" : 
                                 "Already past this step"
                });
            }
        }

        /// <summary>
        /// Replaces the canvas when it is null or has no window handle, then fills a missing
        /// document from that canvas. A document that is still set is kept even if the canvas
        /// changed. Both can stay null when no canvas is active.
        /// </summary>
        private void RefreshContextIfNeeded()
        {
            if (_canvas == null || !_canvas.IsHandleCreated)
            {
                _canvas = Instances.ActiveCanvas;
            }

            if (_document == null && _canvas != null)
            {
                _document = _canvas.Document;
            }
        }

        /// <summary>
        /// Checks a typed command against the current step. With no active run it returns true and
        /// no message. Otherwise only the command the step expects is accepted, and a rejection
        /// returns false with a message that repeats the required text.
        /// </summary>
        public bool ValidateCommand(string command, out string errorMessage)
        {
            errorMessage = null;

            if (!IsActive)
            {
                return true;
            }

            // Null becomes empty, then trimming and invariant lowercasing let the matchers compare
            // plainly: " /EDIT Create a HEXAGON" becomes "/edit create a hexagon".
            var safeCommand = (command ?? "").Trim().ToLowerInvariant();

            switch (_currentStep)
            {
                case TutorialStep.WaitingForHexagonCommand:
                    if (IsHexagonCommand(safeCommand))
                    {
                        return true;
                    }
                    errorMessage = "For this tutorial step, please type:\n\n/edit Create a hexagon\n\nThen press Enter to continue.";
                    return false;

                // Reached in hexagon mode after the first command succeeded; the message reminds
                // the user to select the Polygon so the command has context.
                case TutorialStep.WaitingForMoveCommand:
                    if (IsMoveCommand(safeCommand))
                    {
                        return true;
                    }
                    errorMessage = "For this tutorial step, please type:\n\n/edit move this in z direction 10 units\n\nMake sure you have the Polygon component selected first.";
                    return false;

                case TutorialStep.WaitingForScriptCommand:
                    if (IsScriptTowerCommand(safeCommand))
                    {
                        return true;
                    }
                    errorMessage = "Please select the C# component and run the command:\n\n/script create a tower with the given inputs";
                    return false;

                case TutorialStep.WaitingForExplainCommand:
                    if (IsExplainCommand(safeCommand))
                    {
                        return true;
                    }
                    errorMessage = "Please select all components and run the command:\n\n/explain";
                    return false;

                case TutorialStep.WaitingForAskCommand:
                    if (IsAskCommand(safeCommand))
                    {
                        return true;
                    }
                    errorMessage = "Please select all components and run the command:\n\n/ask how to fix this?";
                    return false;

                // Before Shift+/ is registered, every command is refused, since the mode's
                // expected command has not yet been put on the panel.
                case TutorialStep.WaitingForShiftSlash:
                    errorMessage = "Please follow the tutorial instructions shown in the panel.";
                    return false;

                case TutorialStep.Complete:
                    return true;
            }

            // Any step without a case above is let through.
            return true;
        }

        /// <summary>
        /// Writes a ValidateCommand message into the instruction panel, replacing the current
        /// instructions. Null or empty text leaves the panel untouched.
        /// </summary>
        public void ShowError(string errorMessage)
        {
            if (string.IsNullOrEmpty(errorMessage))
            {
                return;
            }

            UpdateInstructionPanel(errorMessage);
        }

        /// <summary>
        /// Advances the run after a command finishes. Failed commands and inactive runs are
        /// ignored, and a command that does not match the current step leaves the step unchanged. A
        /// match builds that step's objects here, moves the step on and rewrites the instructions.
        /// </summary>
        public void OnCommandExecuted(string command, bool success)
        {
            if (!IsActive || !success)
            {
                return;
            }

            // Same normalisation as ValidateCommand, so text that passed validation also matches
            // here.
            var safeCommand = (command ?? "").Trim().ToLowerInvariant();

            switch (_currentStep)
            {
                case TutorialStep.WaitingForHexagonCommand:
                    if (IsHexagonCommand(safeCommand))
                    {
                        // CreateHexagonComponents logs and swallows its own errors, so the step
                        // still advances when placement fails.
                        CreateHexagonComponents();
                        _currentStep = TutorialStep.WaitingForMoveCommand;
                        UpdateInstructionPanel(
                            "A hexagon (Polygon with 6 sides) has been created!\n\n" +
                            "Now select the Polygon component on the canvas.\n" +
                            "Press \"Shift + /\" to open the Inline Command Panel and then type:\n\n" +
                            "/edit move this in z direction 10 units\n\n" +
                            "Note: Selected components provide context for the AI. The AI 'sees' only the parts of the definition that you have selected. With this context, the AI can understand the definition and modify the selected components or build on top of them."
                        );
                        global::InlineChat.Logging.DevelopmentLogger.LogInfo(LOGGER_NAME, "OnCommandExecuted", "Hexagon created, advanced to WaitingForMoveCommand");
                    }
                    break;

                case TutorialStep.WaitingForMoveCommand:
                    if (IsMoveCommand(safeCommand))
                    {
                        // Reads _polygonComponent from the previous step to wire the polygon into
                        // Move. Setting Complete afterwards makes IsActive false, ending
                        // validation.
                        CreateMoveComponents();
                        _currentStep = TutorialStep.Complete;
                        UpdateInstructionPanel(
                            "Tutorial Complete!\n\n" +
                            "You've learned the basics of the /edit command. The AI will create a Move component to translate the hexagon in the Z direction.\n\n" +
                            "Other commands you can use:\n" +
                            "  /script - Generate C# or Python scripts\n" +
                            "  /explain - Get explanations of your definition\n" +
                            "  /ask - Ask general questions about Grasshopper\n" +
                            "  /help - See all available commands\n\n" +
                            "To get started with Ant, create an account at:\n" +
                            "https://tutorials.example/\n\n" +
                            "Configure your API key with the /config command.\n\n" +
                            "Press ESC or close this panel to exit the tutorial.\n" +
                            "Hope you get the most out of Ant!"
                        );
                        global::InlineChat.Logging.DevelopmentLogger.LogInfo(LOGGER_NAME, "OnCommandExecuted", "Move created, tutorial complete");
                    }
                    break;

                case TutorialStep.WaitingForScriptCommand:
                    if (IsScriptTowerCommand(safeCommand))
                    {
                        // Writes a fixed tower script into the prepared C# component and reopens
                        // its editor after a delay.
                        InjectScriptCode();
                        _currentStep = TutorialStep.Complete;
                        UpdateInstructionPanel(
                            "Code Generated Successfully!\n\n" +
                            "The AI will generate the C#/Python code and inject it into the script component.\n" +
                            "The script editor shows the C# component now contains code to generate a tower based on the inputs.\n" +
                            "You can adjust the sliders to see the tower update.\n\n" +
                            "Tutorial Complete!"
                        );
                        global::InlineChat.Logging.DevelopmentLogger.LogInfo(LOGGER_NAME, "OnCommandExecuted", "Script injected, tutorial complete");
                    }
                    break;

                case TutorialStep.WaitingForExplainCommand:
                    if (IsExplainCommand(safeCommand))
                    {
                        // Places a fixed explanation panel below the anchor rather than producing
                        // text from the selection.
                        ShowExplanation();
                        _currentStep = TutorialStep.Complete;
                        UpdateInstructionPanel(
                            "Explanation Generated!\n\n" +
                            "The AI will analyze the definition and provide a detailed explanation.\n" +
                            "Review the explanation panel to understand:\n" +
                            "  - Overall purpose\n" +
                            "  - Input/output structure\n" +
                            "  - Data flow breakdown\n\n" +
                            "Tutorial Complete!"
                        );
                        global::InlineChat.Logging.DevelopmentLogger.LogInfo(LOGGER_NAME, "OnCommandExecuted", "Explanation shown, tutorial complete");
                    }
                    break;

                case TutorialStep.WaitingForAskCommand:
                    if (IsAskCommand(safeCommand))
                    {
                        // Places a fixed response panel describing the miswired definition built
                        // at start.
                        ShowAskResponse();
                        _currentStep = TutorialStep.Complete;
                        UpdateInstructionPanel(
                            "Help Response Generated!\n\n" +
                            "The AI will analyze the error in your definition and provide a detailed fix.\n" +
                            "Review the response panel to understand:\n" +
                            "  - What the error is\n" +
                            "  - Why it's happening\n" +
                            "  - How to fix it step by step\n\n" +
                            "Tutorial Complete!"
                        );
                        global::InlineChat.Logging.DevelopmentLogger.LogInfo(LOGGER_NAME, "OnCommandExecuted", "Ask response shown, tutorial complete");
                    }
                    break;
            }
        }

        /// <summary>
        /// Accepts any /edit text that names a hexagon or a polygon, so "/edit create a hexagon"
        /// and "/edit add a polygon" both pass. "edit create a hexagon" without the slash fails.
        /// </summary>
        private bool IsHexagonCommand(string normalizedCommand)
        {
            return normalizedCommand.StartsWith("/edit") &&
                   (normalizedCommand.Contains("hexagon") || normalizedCommand.Contains("polygon"));
        }

        /// <summary>
        /// Needs /edit, the word move and the letter z anywhere. "/edit move this in z direction 10
        /// units" passes, and so does any /edit move text containing a z.
        /// </summary>
        private bool IsMoveCommand(string normalizedCommand)
        {
            return normalizedCommand.StartsWith("/edit") &&
                   normalizedCommand.Contains("move") &&
                   normalizedCommand.Contains("z");
        }

        /// <summary>
        /// Converts the control-space point (50, 50) to canvas coordinates through the viewport, so
        /// the panel lands near the visible top-left whatever the pan and zoom. Without a canvas,
        /// or if the conversion throws, (50, 50) is used directly as a canvas point.
        /// </summary>
        private void CalculatePanelPosition()
        {
            if (_canvas == null)
            {
                _panelPosition = new PointF(50, 50);
                return;
            }

            try
            {
                PointF screenPoint = new PointF(50, 50);
                _panelPosition = _canvas.Viewport.UnprojectPoint(screenPoint);
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogWarning(LOGGER_NAME, "CalculatePanelPosition", $"Error: {ex.Message}");
                _panelPosition = new PointF(50, 50);
            }
        }

        /// <summary>
        /// Creates the instruction panel at _panelPosition with the header added, names it and
        /// makes it multiline. The panel is grown to at least 420 by 300. A null document logs and
        /// returns, and exceptions are logged, not thrown.
        /// </summary>
        private void CreateInstructionPanel(string message)
        {
            // The preview holds at most 50 characters; a null message yields only "...".
            LogInfo("CreateInstructionPanel", "Starting panel creation", new Dictionary<string, object>
            {
                ["Position"] = $"({_panelPosition.X}, {_panelPosition.Y})",
                ["MessagePreview"] = message?.Substring(0, Math.Min(50, message?.Length ?? 0)) + "..."
            });

            if (_document == null)
            {
                LogWarning("CreateInstructionPanel", "Document is null - cannot create panel");
                return;
            }

            try
            {
                string panelContent = FormatPanelContent(message);
                
                LogDebug("CreateInstructionPanel", "Calling EditorMapper.CreatePanel", new Dictionary<string, object>
                {
                    ["ContentLength"] = panelContent.Length
                });

                // The reference is overwritten even when CreatePanel returns null.
                // UpdateInstructionPanel treats a null reference as a reason to create the panel
                // again.
                _instructionPanel = EditorMapper.CreatePanel(_document, _panelPosition, panelContent);
                
                if (_instructionPanel != null)
                {
                    EditorMapper.SetNickName(_instructionPanel, "Ant Tutorial");
                    _instructionPanel.Properties.Multiline = true;
                    var bounds = _instructionPanel.Attributes.Bounds;
                    // Keeps any dimension that is already larger: 300 by 120 becomes 420 by 300,
                    // and 600 by 400 stays as it is.
                    _instructionPanel.Attributes.Bounds = new RectangleF(
                        bounds.X,
                        bounds.Y,
                        Math.Max(bounds.Width, 420),
                        Math.Max(bounds.Height, 300)
                    );
                    
                    LogInfo("CreateInstructionPanel", "Panel created successfully", new Dictionary<string, object>
                    {
                        ["PanelInstanceGuid"] = _instructionPanel.InstanceGuid.ToString(),
                        ["NickName"] = "Ant Tutorial"
                    });
                }
                else
                {
                    LogError("CreateInstructionPanel", "EditorMapper.CreatePanel returned null");
                }

                // Runs whether or not a panel came back. The document recomputes after 10 ms and
                // the redraw shows the new panel.
                _document.ScheduleSolution(10);
                _canvas?.Refresh();
                
                LogInfo("CreateInstructionPanel", "Panel creation completed and canvas refreshed");
            }
            catch (Exception ex)
            {
                LogError("CreateInstructionPanel", $"Failed to create panel: {ex.Message}", new Dictionary<string, object>
                {
                    ["ExceptionType"] = ex.GetType().Name,
                    ["StackTrace"] = ex.StackTrace?.Substring(0, Math.Min(200, ex.StackTrace?.Length ?? 0))
                });
            }
        }

        /// <summary>
        /// Rewrites the instruction text. The panel is recreated at the stored anchor when the
        /// reference is null or the panel is no longer in the document, for example after the user
        /// deleted it. The context is refreshed first, and a document still missing after that ends
        /// the call.
        /// </summary>
        private void UpdateInstructionPanel(string message)
        {
            LogInfo("UpdateInstructionPanel", "Starting panel update", new Dictionary<string, object>
            {
                ["MessagePreview"] = message?.Substring(0, Math.Min(50, message?.Length ?? 0)) + "..."
            });

            RefreshContextIfNeeded();

            if (_document == null)
            {
                LogWarning("UpdateInstructionPanel", "Document is null after refresh - cannot update panel");
                return;
            }

            if (_instructionPanel == null)
            {
                LogInfo("UpdateInstructionPanel", "Panel reference is null - will recreate panel");
                CreateInstructionPanel(message);
                return;
            }

            // Membership is checked instead of trusting the reference, because a panel deleted
            // from the canvas is still a non-null object here.
            bool panelExists = _document.Objects.Contains(_instructionPanel);
LogDebug("UpdateInstructionPanel", "Checking if panel exists in document", new Dictionary<string, object>
{
    ["PanelInDocument"] = panelExists,
    ["PanelInstanceGuid"] = _instructionPanel?.InstanceGuid.ToString()
});

if (!panelExists)
{
    LogInfo("UpdateInstructionPanel", "Panel not found in document - recreating");
    // The stale reference is cleared before recreation, so if CreateInstructionPanel returns early
    // the field is not left pointing at the deleted panel.
    _instructionPanel = null;
    CreateInstructionPanel(message);
    return;
}

            try
            {
                string panelContent = FormatPanelContent(message);
                
                LogDebug("UpdateInstructionPanel", "Setting panel content", new Dictionary<string, object>
                {
                    ["ContentLength"] = panelContent.Length
                });

                EditorMapper.SetPanelContent(_instructionPanel, panelContent);
                
                LogDebug("UpdateInstructionPanel", "Scheduling solution and refreshing canvas");
                _document.ScheduleSolution(10);

                // Falls back to the active canvas when the stored one is null.
                var canvasToRefresh = _canvas ?? Instances.ActiveCanvas;
                if (canvasToRefresh != null)
                {
                    canvasToRefresh.Refresh();
                    LogInfo("UpdateInstructionPanel", "Panel content updated and canvas refreshed successfully");
                }
                else
                {
                    LogWarning("UpdateInstructionPanel", "Canvas is null - could not refresh");
                }
            }
            catch (Exception ex)
            {
                LogError("UpdateInstructionPanel", $"Failed to update panel: {ex.Message}", new Dictionary<string, object>
                {
                    ["ExceptionType"] = ex.GetType().Name,
                    ["StackTrace"] = ex.StackTrace?.Substring(0, Math.Min(200, ex.StackTrace?.Length ?? 0))
                });
            }
        }

        /// <summary>
        /// Adds the same header and a blank line to every instruction text, so creation and update
        /// show identical framing.
        /// </summary>
        private string FormatPanelContent(string message)
        {
            return $"=== Ant Tutorial ===\n\n{message}";
        }

        /// <summary>
        /// Places a Sides slider and a Polygon to its right, then wires the slider into the
        /// polygon. With the anchor at (100, 200), the slider goes to (600, 450) and the Polygon to
        /// (850, 450).
        /// </summary>
        private void CreateHexagonComponents()
        {
            if (_document == null || _canvas == null)
            {
                return;
            }

            try
            {
                float sidesSliderX = _panelPosition.X + 500;
                float sidesSliderY = _panelPosition.Y + 250;

                PointF sidesSliderPosition = new PointF(sidesSliderX, sidesSliderY);
                _sidesSlider = EditorMapper.CreateNumberSlider(
                    _document,
                    sidesSliderPosition,
                    3,
                    12,
                    6,
                    0
                );
                // The nickname is set only when a slider came back.
                if (_sidesSlider != null)
                {
                    EditorMapper.SetNickName(_sidesSlider, "Sides");
                }

                float polygonX = sidesSliderX + 250;
                float polygonY = sidesSliderY;

                PointF polygonPosition = new PointF(polygonX, polygonY);
                _polygonComponent = EditorMapper.AddComponentByName(_document, "Polygon", polygonPosition);

                IGH_Component polygonComp = _polygonComponent as IGH_Component;
                if (polygonComp != null && _sidesSlider != null)
                {
                    // Index 2 is the input the explain and ask setups feed from their Segments
                    // slider. The count check skips the wire if fewer inputs exist.
                    if (polygonComp.Params.Input.Count > 2)
                    {
                        EditorMapper.CreateConnection(_sidesSlider, polygonComp.Params.Input[2]);
                    }
                }

                _document.ScheduleSolution(10);
                _canvas.Refresh();
                
                global::InlineChat.Logging.DevelopmentLogger.LogInfo(LOGGER_NAME, "CreateHexagonComponents", "Hexagon components created successfully");
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError(LOGGER_NAME, "CreateHexagonComponents", $"Failed to create hexagon: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds a Z Distance slider, Unit Z and Move. It wires the slider into Unit Z, Unit Z into
        /// Move's second input, and the stored polygon's first output into Move's first input. From
        /// anchor (100, 200) they sit at (850, 800), (1100, 800) and (1300, 800).
        /// </summary>
        private void CreateMoveComponents()
        {
            if (_document == null || _canvas == null)
            {
                return;
            }

            try
            {
                float distanceSliderX = _panelPosition.X + 750;
                float distanceSliderY = _panelPosition.Y + 600;

                PointF distanceSliderPosition = new PointF(distanceSliderX, distanceSliderY);
                _distanceSlider = EditorMapper.CreateNumberSlider(
                    _document,
                    distanceSliderPosition,
                    0,
                    100,
                    10,
                    1
                );
                if (_distanceSlider != null)
                {
                    EditorMapper.SetNickName(_distanceSlider, "Z Distance");
                }

                float unitZX = distanceSliderX + 250;
                float unitZY = distanceSliderY;

                PointF unitZPosition = new PointF(unitZX, unitZY);
                _unitZComponent = EditorMapper.AddComponentByName(_document, "Unit Z", unitZPosition);

                float moveX = distanceSliderX + 450;
                float moveY = distanceSliderY;

                PointF movePosition = new PointF(moveX, moveY);
                _moveComponent = EditorMapper.AddComponentByName(_document, "Move", movePosition);

                IGH_Component unitZComp = _unitZComponent as IGH_Component;
                if (unitZComp != null && _distanceSlider != null)
                {
                    if (unitZComp.Params.Input.Count > 0)
                    {
                        EditorMapper.CreateConnection(_distanceSlider, unitZComp.Params.Input[0]);
                    }
                }

                IGH_Component moveComp = _moveComponent as IGH_Component;
                if (moveComp != null && unitZComp != null)
                {
                    if (unitZComp.Params.Output.Count > 0 && moveComp.Params.Input.Count > 1)
                    {
                        EditorMapper.CreateConnection(unitZComp.Params.Output[0], moveComp.Params.Input[1]);
                    }
                }

                // Depends on the hexagon step; without a stored polygon, Move gets its vector but
                // no geometry.
                IGH_Component polygonComp = _polygonComponent as IGH_Component;
                if (polygonComp != null && moveComp != null)
                {
                    if (polygonComp.Params.Output.Count > 0 && moveComp.Params.Input.Count > 0)
                    {
                        EditorMapper.CreateConnection(polygonComp.Params.Output[0], moveComp.Params.Input[0]);
                    }
                }

                // NewSolution(true) expires every object and solves at once instead of scheduling,
                // so the moved hexagon is computed before the redraw.
                _document.NewSolution(true);
                _canvas.Refresh();
                
                global::InlineChat.Logging.DevelopmentLogger.LogInfo(LOGGER_NAME, "CreateMoveComponents", "Move components created successfully");
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError(LOGGER_NAME, "CreateMoveComponents", $"Failed to create move: {ex.Message}");
            }
        }

        /// <summary>
        /// Needs /script and the word tower anywhere; "/script create a tower with the given
        /// inputs" passes.
        /// </summary>
        private bool IsScriptTowerCommand(string normalizedCommand)
        {
            return normalizedCommand.StartsWith("/script") &&
                   (normalizedCommand.Contains("tower"));
        }

        /// <summary>
        /// Only an exact /explain or /explain followed by a space: "/explain --save" passes,
        /// "/explainer" does not.
        /// </summary>
        private bool IsExplainCommand(string normalizedCommand)
        {
            return normalizedCommand == "/explain" ||
                   normalizedCommand.StartsWith("/explain ");
        }

        /// <summary>
        /// Needs /ask and the word fix anywhere; "/ask how to fix this?" passes, "/ask why is this
        /// not working?" does not.
        /// </summary>
        private bool IsAskCommand(string normalizedCommand)
        {
            return normalizedCommand.StartsWith("/ask") &&
                   normalizedCommand.Contains("fix");
        }

        /// <summary>
        /// Opens the component's script editor by looking up members through reflection. On macOS
        /// it hands off to OpenScriptEditorMac. Elsewhere it tries two-parameter double-click
        /// handlers on the attributes, passing the canvas and null, then editor-like methods on the
        /// component with zero or one parameter. A warning is logged if nothing matches.
        /// </summary>
        private void OpenScriptEditor(IGH_Component scriptComponent)
        {
            if (scriptComponent == null) return;

            try
            {
                if (Utils.PlatformHelper.IsMacOS)
                {

                    OpenScriptEditorMac(scriptComponent);
                    return;
                }

                if (scriptComponent.Attributes != null)
                {
                    var attributesType = scriptComponent.Attributes.GetType();
                    string[] attributeMethodNames = new[]
                    {
                        "RespondToMouseDoubleClick",
                        "PerformMouseDoubleClick",
                        "OnMouseDoubleClick"
                    };

                    // The first listed name found with exactly two parameters is invoked. If that
                    // call throws, the loop moves on to the next name.
                    foreach (string methodName in attributeMethodNames)
                    {
                        var method = attributesType.GetMethod(methodName, 
                            System.Reflection.BindingFlags.Public | 
                            System.Reflection.BindingFlags.NonPublic | 
                            System.Reflection.BindingFlags.Instance);

                        if (method != null)
                        {
                            var parameters = method.GetParameters();
                            if (parameters.Length == 2)
                            {
                                try
                                {
                                    var canvas = _canvas ?? Instances.ActiveCanvas;
                                    method.Invoke(scriptComponent.Attributes, new object[] { canvas, null });
                                    global::InlineChat.Logging.DevelopmentLogger.LogInfo(LOGGER_NAME,
                                        "OpenScriptEditor", $"Opened editor via attributes method: {methodName}");
                                    return;
                                }
                                catch
                                {
                                    continue;
                                }
                            }
                        }
                    }
                }

                // Reached only when no attribute handler was found or every one threw.
                var componentType = scriptComponent.GetType();
                string[] methodNames = new[] 
                { 
                    "ShowEditor", 
                    "OpenEditor", 
                    "EditScript", 
                    "OpenScriptEditor", 
                    "ShowScriptEditor",
                    "DisplayEditor",
                    "Menu_CustomSingleClicked"
                };

                foreach (string methodName in methodNames)
                {
                    var method = componentType.GetMethod(methodName, 
                        System.Reflection.BindingFlags.Public | 
                        System.Reflection.BindingFlags.NonPublic | 
                        System.Reflection.BindingFlags.Instance);

                    if (method != null)
                    {
                        var parameters = method.GetParameters();
                        // A zero-parameter call has no try of its own, so an exception there lands
                        // in the outer catch and ends the search. One-parameter calls receive null
                        // and move on to the next name on error.
                        if (parameters.Length == 0)
                        {
                            method.Invoke(scriptComponent, null);
                            global::InlineChat.Logging.DevelopmentLogger.LogInfo(LOGGER_NAME, 
                                "OpenScriptEditor", $"Opened editor using method: {methodName}");
                            return;
                        }
                        else if (parameters.Length == 1)
                        {
                            try
                            {
                                method.Invoke(scriptComponent, new object[] { null });
                                global::InlineChat.Logging.DevelopmentLogger.LogInfo(LOGGER_NAME, 
                                    "OpenScriptEditor", $"Opened editor using method: {methodName}");
                                return;
                            }
                            catch
                            {
                                continue;
                            }
                        }
                    }
                }

                global::InlineChat.Logging.DevelopmentLogger.LogWarning(LOGGER_NAME, 
                    "OpenScriptEditor", "No suitable editor method found - tried all approaches");
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError(LOGGER_NAME, 
                    "OpenScriptEditor", $"Failed to open editor: {ex.Message}");
            }
        }

        /// <summary>
        /// Opens the editor on macOS from a 100 ms one-shot WinForms timer, so the attempt runs on
        /// the UI thread on a later tick. It tries RespondToMouseDoubleClick with the canvas and
        /// null first, then ShowEditor with no arguments. It logs whichever works, or a warning.
        /// </summary>
        private void OpenScriptEditorMac(IGH_Component scriptComponent)
        {
            if (scriptComponent == null) return;

            try
            {
                global::InlineChat.Logging.DevelopmentLogger.LogInfo(LOGGER_NAME, 
                    "OpenScriptEditorMac", "Opening script editor on Mac");

                var timer = new System.Windows.Forms.Timer();
                timer.Interval = 100;
                timer.Tick += (s, e) =>
                {
                    // Stopping and disposing on the first tick makes the timer fire only once.
                    timer.Stop();
                    timer.Dispose();

                    try
                    {
                        if (scriptComponent.Attributes != null)
                        {
                            var attributesType = scriptComponent.Attributes.GetType();
                            var mouseDoubleClickMethod = attributesType.GetMethod("RespondToMouseDoubleClick",
                                System.Reflection.BindingFlags.Public | 
                                System.Reflection.BindingFlags.NonPublic | 
                                System.Reflection.BindingFlags.Instance);

                            if (mouseDoubleClickMethod != null)
                            {
                                var canvas = _canvas ?? Instances.ActiveCanvas;
                                mouseDoubleClickMethod.Invoke(scriptComponent.Attributes, 
                                    new object[] { canvas, null });
                                global::InlineChat.Logging.DevelopmentLogger.LogInfo(LOGGER_NAME, 
                                    "OpenScriptEditorMac", "Opened editor via RespondToMouseDoubleClick");
                                return;
                            }
                        }

                        var componentType = scriptComponent.GetType();
                        var showEditorMethod = componentType.GetMethod("ShowEditor",
                            System.Reflection.BindingFlags.Public | 
                            System.Reflection.BindingFlags.NonPublic | 
                            System.Reflection.BindingFlags.Instance);

                        if (showEditorMethod != null)
                        {
                            showEditorMethod.Invoke(scriptComponent, null);
                            global::InlineChat.Logging.DevelopmentLogger.LogInfo(LOGGER_NAME, 
                                "OpenScriptEditorMac", "Opened editor via ShowEditor");
                            return;
                        }

                        global::InlineChat.Logging.DevelopmentLogger.LogWarning(LOGGER_NAME, 
                            "OpenScriptEditorMac", "No suitable editor method found on Mac");
                    }
                    catch (Exception ex)
                    {
                        global::InlineChat.Logging.DevelopmentLogger.LogError(LOGGER_NAME, 
                            "OpenScriptEditorMac", $"Failed to open editor: {ex.Message}");
                    }
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError(LOGGER_NAME, 
                    "OpenScriptEditorMac", $"Failed to setup timer: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds the script setup: a BasePolygon slider, a Height slider 60 units below it, and a
        /// C# Script component. The script's first two inputs are renamed and wired to the sliders.
        /// From anchor (100, 200) the sliders sit at (600, 250) and (600, 310) and the script at
        /// (1100, 280). A one-shot timer then opens the editor.
        /// </summary>
        private void CreateScriptTutorialComponents()
        {
            if (_document == null || _canvas == null) return;

            try
            {
                float sidesX = _panelPosition.X + 500;
                float sidesY = _panelPosition.Y + 50;

                PointF sidesPosition = new PointF(sidesX, sidesY);
                _sidesInputSlider = EditorMapper.CreateNumberSlider(
                    _document,
                    sidesPosition,
                    3,
                    10,
                    6,
                    0
                );
                EditorMapper.SetNickName(_sidesInputSlider, "BasePolygon");

                float heightX = sidesX;
                float heightY = sidesY + 60;

                PointF heightPosition = new PointF(heightX, heightY);
                _heightInputSlider = EditorMapper.CreateNumberSlider(
                    _document,
                    heightPosition,
                    5,
                    50,
                    20,
                    1
                );
                EditorMapper.SetNickName(_heightInputSlider, "Height");

                float scriptX = sidesX + 500;
                float scriptY = sidesY + 30;

                PointF scriptPosition = new PointF(scriptX, scriptY);
                var scriptObj = EditorMapper.AddComponentByName(_document, "C# Script", scriptPosition);
                _scriptComponent = scriptObj as IGH_Component;

                if (_scriptComponent != null)
                {
                    var scriptParams = _scriptComponent.Params;

                    // The new names match the parameters of the RunScript method that
                    // InjectScriptCode later writes. Each rename and wire is skipped when the
                    // component has fewer inputs.
                    if (scriptParams.Input.Count > 0)
                    {
                        scriptParams.Input[0].NickName = "BasePolygon";
                        scriptParams.Input[0].Name = "BasePolygon";
                        EditorMapper.CreateConnection(_sidesInputSlider, scriptParams.Input[0]);
                    }

                    if (scriptParams.Input.Count > 1)
                    {
                        scriptParams.Input[1].NickName = "Height";
                        scriptParams.Input[1].Name = "Height";
                        EditorMapper.CreateConnection(_heightInputSlider, scriptParams.Input[1]);
                    }
                }

                _document.ScheduleSolution(10);
                _canvas.Refresh();

                if (_scriptComponent != null)
                {
                    // The editor opens after 300 ms, or 500 ms on macOS. The tick reads the field
                    // at that moment, so if the run was exited meanwhile, OpenScriptEditor sees
                    // null and returns.
                    var editorTimer = new System.Windows.Forms.Timer();
                    editorTimer.Interval = Utils.PlatformHelper.IsMacOS ? 500 : 300; 
                    editorTimer.Tick += (s, e) =>
                    {
                        editorTimer.Stop();
                        editorTimer.Dispose();
                        OpenScriptEditor(_scriptComponent);
                    };
                    editorTimer.Start();
                }

                global::InlineChat.Logging.DevelopmentLogger.LogInfo(LOGGER_NAME, "CreateScriptTutorialComponents", "Script tutorial components created successfully");
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError(LOGGER_NAME, "CreateScriptTutorialComponents", $"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Replaces the script component's code with a fixed tower script, re-solves it and reopens
        /// its editor. Without a component it logs and returns.
        /// </summary>
        private void InjectScriptCode()
        {
            if (_scriptComponent == null)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogWarning(LOGGER_NAME, "InjectScriptCode", "Script component is null");
                return;
            }

            // For BasePolygon 6 and Height 20, the script uses 6 sides of radius 10 and steps by
            // 2π/6, so the first points are (10, 0, 0) and (5, 8.66, 0). It closes the ring,
            // extrudes it 20 up and caps it. A value of 5.6 rounds to 6 sides. Sides below 3, or a
            // height of 0 or less, print a message and leave the output unset.
            string testCode = @"// Grasshopper Script Instance
#region Usings
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

using Rhino;
using Rhino.Geometry;

using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
#endregion

public class Script_Instance : GH_ScriptInstance
{
    #region Notes
    /* 
      Members:
        RhinoDoc RhinoDocument
        GH_Document GrasshopperDocument
        IGH_Component Component
        int Iteration

      Methods (Virtual & overridable):
        Print(string text)
        Print(string format, params object[] args)
        Reflect(object obj)
        Reflect(object obj, string method_name)
    */
    #endregion

    private void RunScript(object BasePolygon, object Height, ref object a)
    {
        // ========== ALGORITHM SECTION ==========
        
        // Convert inputs to appropriate types
        double sides = Convert.ToDouble(BasePolygon);
        double height = Convert.ToDouble(Height);
        
        // Validate inputs
        if (sides < 3)
        {
            System.Console.WriteLine(""Error: Sides must be at least 3 for a polygon"");
            return;
        }
        
        if (height <= 0)
        {
            System.Console.WriteLine(""Error: Height must be greater than 0"");
            return;
        }
        
        // Create base polygon at origin
        int numSides = (int)Math.Round(sides);
        double radius = 10.0; // Base radius of the tower
        Plane basePlane = Plane.WorldXY;
        
        // Generate polygon points
        var basePoints = new List<Point3d>();
        double angleStep = (Math.PI * 2.0) / numSides;
        
        for (int i = 0; i < numSides; i++)
        {
            double angle = i * angleStep;
            double x = radius * Math.Cos(angle);
            double y = radius * Math.Sin(angle);
            basePoints.Add(new Point3d(x, y, 0));
        }
        
        // Close the polygon by adding the first point at the end
        basePoints.Add(basePoints[0]);
        
        // Create base polyline curve
        Polyline basePolyline = new Polyline(basePoints);
        Curve baseCurve = basePolyline.ToNurbsCurve();
        
        // Create extrusion vector
        Vector3d extrusionVector = new Vector3d(0, 0, height);
        
        // Extrude the base polygon to create the tower
        Brep tower = null;
        
        if (baseCurve != null && baseCurve.IsClosed)
        {
            // Create planar surface from closed curve
            Brep[] baseBreps = Brep.CreatePlanarBreps(baseCurve, 0.001);
            
            if (baseBreps != null && baseBreps.Length > 0)
            {
                // Use Surface.CreateExtrusion as a static method (correct syntax)
                Surface extrudedSurface = Surface.CreateExtrusion(baseCurve, extrusionVector);
                
                if (extrudedSurface != null)
                {
                    // Convert surface to Brep
                    tower = extrudedSurface.ToBrep();
                    
                    if (tower != null)
                    {
                        // Cap the top and bottom of the tower
                        tower = tower.CapPlanarHoles(0.001);
                        System.Console.WriteLine(""Tower created successfully with "" + numSides + "" sides and height "" + height);
                    }
                }
            }
        }
        
        // ========== OUTPUT SECTION ==========
        
        // Assign the tower geometry to output parameter 'a'
        a = tower;
    }
}";

            try
            {
                bool success = ScriptMapper.InjectScriptContent(_scriptComponent, testCode);
                if (success)
                {

                    // ExpireSolution(true) marks the component for recompute with the new code,
                    // and the scheduled solution runs it 10 ms later.
                    _scriptComponent.ExpireSolution(true);
                    _document?.ScheduleSolution(10);
                    
                    // The editor is reopened to show the injected code. On macOS an 800 ms
                    // WinForms timer fires on the UI thread. Elsewhere a 500 ms Task.Delay
                    // continues off the UI thread, so the call is marshalled through the canvas
                    // with Invoke. A null canvas at that moment skips the reopen.
                    if (Utils.PlatformHelper.IsMacOS)
                    {

                        var timer = new System.Windows.Forms.Timer();
                        timer.Interval = 800;
                        timer.Tick += (s, e) =>
                        {
                            timer.Stop();
                            timer.Dispose();
                            OpenScriptEditor(_scriptComponent);
                        };
                        timer.Start();
                    }
                    else
                    {

                        System.Threading.Tasks.Task.Delay(500).ContinueWith(_ =>
                        {
                            if (_canvas != null)
                            {
                                _canvas.Invoke(new Action(() => OpenScriptEditor(_scriptComponent)));
                            }
                        });
                    }

                    global::InlineChat.Logging.DevelopmentLogger.LogInfo(LOGGER_NAME, "InjectScriptCode", "Script code injected successfully");
                }
                else
                {
                    global::InlineChat.Logging.DevelopmentLogger.LogWarning(LOGGER_NAME, "InjectScriptCode", "Failed to inject script code");
                }
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError(LOGGER_NAME, "InjectScriptCode", $"Error injecting script: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds the explain setup: Radius and Segments sliders 60 apart and a Polygon fed on
        /// inputs 1 and 2. Move takes the polygon's first output, and Scale takes Move's first
        /// output. From anchor (100, 200) the columns sit at x 600, 850, 1050 and 1250, with
        /// components at y 280. Move's motion input and Scale's other inputs stay unwired.
        /// </summary>
        private void CreateExplainTutorialComponents()
        {
            if (_document == null || _canvas == null) return;

            try
            {
                float sliderX = _panelPosition.X + 500;
                float sliderY = _panelPosition.Y + 50;

                PointF radiusPosition = new PointF(sliderX, sliderY);
                _radiusSlider = EditorMapper.CreateNumberSlider(
                    _document,
                    radiusPosition,
                    0,
                    10,
                    5,
                    1
                );
                EditorMapper.SetNickName(_radiusSlider, "Radius");

                float segmentsSliderY = sliderY + 60;
                PointF segmentsPosition = new PointF(sliderX, segmentsSliderY);
                _segmentsSlider = EditorMapper.CreateNumberSlider(
                    _document,
                    segmentsPosition,
                    0,
                    10,
                    6,
                    0
                );
                EditorMapper.SetNickName(_segmentsSlider, "Segments");

                float polygonX = sliderX + 250;
                float polygonY = sliderY + 30;

                PointF polygonExplainPosition = new PointF(polygonX, polygonY);
                var polygonExplainObj = EditorMapper.AddComponentByName(_document, "Polygon", polygonExplainPosition);
                _polygonExplainComponent = polygonExplainObj as IGH_Component;

                if (_polygonExplainComponent != null && _radiusSlider != null)
                {
                    if (_polygonExplainComponent.Params.Input.Count > 1)
                    {
                        EditorMapper.CreateConnection(_radiusSlider, _polygonExplainComponent.Params.Input[1]);
                    }
                }

                if (_polygonExplainComponent != null && _segmentsSlider != null)
                {
                    if (_polygonExplainComponent.Params.Input.Count > 2)
                    {
                        EditorMapper.CreateConnection(_segmentsSlider, _polygonExplainComponent.Params.Input[2]);
                    }
                }

                float moveX = sliderX + 450;
                float moveY = sliderY + 30;

                PointF movePosition = new PointF(moveX, moveY);
                var moveExplainObj = EditorMapper.AddComponentByName(_document, "Move", movePosition);
                _moveExplainComponent = moveExplainObj as IGH_Component;

                if (_polygonExplainComponent != null && _moveExplainComponent != null)
                {
                    if (_polygonExplainComponent.Params.Output.Count > 0 && _moveExplainComponent.Params.Input.Count > 0)
                    {
                        EditorMapper.CreateConnection(_polygonExplainComponent.Params.Output[0], _moveExplainComponent.Params.Input[0]);
                    }
                }

                float scaleX = sliderX + 650;
                float scaleY = sliderY + 30;

                PointF scalePosition = new PointF(scaleX, scaleY);
                var scaleExplainObj = EditorMapper.AddComponentByName(_document, "Scale", scalePosition);
                _scaleExplainComponent = scaleExplainObj as IGH_Component;

                if (_moveExplainComponent != null && _scaleExplainComponent != null)
                {
                    if (_moveExplainComponent.Params.Output.Count > 0 && _scaleExplainComponent.Params.Input.Count > 0)
                    {
                        EditorMapper.CreateConnection(_moveExplainComponent.Params.Output[0], _scaleExplainComponent.Params.Input[0]);
                    }
                }

                // A scheduled solution is followed by an immediate NewSolution(true), so the chain
                // is computed before the redraw.
                _document.ScheduleSolution(10);
                _document.NewSolution(true);
                _canvas.Refresh();

                global::InlineChat.Logging.DevelopmentLogger.LogInfo(LOGGER_NAME, "CreateExplainTutorialComponents", "Explain tutorial components created successfully");
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError(LOGGER_NAME, "CreateExplainTutorialComponents", $"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Places the fixed explanation text in a new panel 400 units below the anchor, named,
        /// multiline and at least 500 by 600. Errors are logged and the caller still completes the
        /// step.
        /// </summary>
        private void ShowExplanation()
        {
            if (_document == null || _canvas == null) return;

            try
            {
                float panelX = _panelPosition.X;
                float panelY = _panelPosition.Y + 400;

                PointF explanationPosition = new PointF(panelX, panelY);

                // The text is fixed and describes the chain CreateExplainTutorialComponents
                // builds, including the slider ranges and values passed there.
                string explanation = @"=== ✨ AI Explanation ===

GRASSHOPPER DEFINITION EXPLANATION

OVERALL PURPOSE:
This definition creates a polygon shape, then applies two geometric transformations: a translation (move) and a uniform scale operation. The result is a transformed polygon that has been repositioned and resized from its original state.

INPUTS AND OUTPUTS:

Inputs:
- Number Slider (R parameter): Controls the polygon radius, currently set to 5 (range 0-10)
- Number Slider (S parameter): Controls the number of polygon sides, currently set to 6 (range 0-10)

Output:
- Scale component produces the final transformed polygon geometry

DATA FLOW BREAKDOWN:

Step 1 - Polygon Creation:
The Polygon component generates a polygon shape on the default plane. The polygon's size is controlled by the first slider (radius = 5) and its number of sides is controlled by the second slider (segments = 6), creating a hexagon with a radius of 5 units.

Step 2 - Translation:
The Move component takes the created polygon and translates it along a vector. The motion vector determines how far and in which direction the polygon is displaced from its original position.

Step 3 - Uniform Scaling:
The Scale component takes the moved polygon and scales it uniformly in all directions. The scaling operation uses a center point and a scale factor to either enlarge or reduce the polygon size while maintaining its proportions.

The definition demonstrates a simple geometric transformation pipeline where a parametric polygon is created and then modified through sequential spatial transformations.";

                // A null result skips naming and sizing, but the solution and redraw below still
                // run.
                _explanationPanel = EditorMapper.CreatePanel(_document, explanationPosition, explanation);
                if (_explanationPanel != null)
                {
                    EditorMapper.SetNickName(_explanationPanel, "AI Explanation");
                    _explanationPanel.Properties.Multiline = true;
                    var explanationBounds = _explanationPanel.Attributes.Bounds;
                    _explanationPanel.Attributes.Bounds = new RectangleF(
                        explanationBounds.X,
                        explanationBounds.Y,

                        Math.Max(explanationBounds.Width, 500),
                        Math.Max(explanationBounds.Height, 600)
                    );
                }

                _document.ScheduleSolution(10);
                _canvas.Refresh();

                global::InlineChat.Logging.DevelopmentLogger.LogInfo(LOGGER_NAME, "ShowExplanation", "Explanation panel created successfully");
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError(LOGGER_NAME, "ShowExplanation", $"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Same layout as the explain setup without Scale, except that Move's first input is wired
        /// from the polygon's second output. The canned response calls that output 'L' and explains
        /// rewiring Move from the 'P' output, so this wire is what the ask step is about.
        /// </summary>
        private void CreateAskTutorialComponents()
        {
            if (_document == null || _canvas == null) return;

            try
            {
                float sliderX = _panelPosition.X + 500;
                float sliderY = _panelPosition.Y + 50;

                PointF radiusPosition = new PointF(sliderX, sliderY);
                _askRadiusSlider = EditorMapper.CreateNumberSlider(
                    _document,
                    radiusPosition,
                    0,
                    10,
                    5,
                    1
                );
                EditorMapper.SetNickName(_askRadiusSlider, "Radius");

                float segmentsSliderY = sliderY + 60;
                PointF segmentsPosition = new PointF(sliderX, segmentsSliderY);
                _askSegmentsSlider = EditorMapper.CreateNumberSlider(
                    _document,
                    segmentsPosition,
                    0,
                    10,
                    6,
                    0
                );
                EditorMapper.SetNickName(_askSegmentsSlider, "Segments");

                float polygonX = sliderX + 250;
                float polygonY = sliderY + 30;

                PointF polygonPosition = new PointF(polygonX, polygonY);
                var polygonObj = EditorMapper.AddComponentByName(_document, "Polygon", polygonPosition);
                _askPolygonComponent = polygonObj as IGH_Component;

                if (_askPolygonComponent != null && _askRadiusSlider != null)
                {
                    if (_askPolygonComponent.Params.Input.Count > 1)
                    {
                        EditorMapper.CreateConnection(_askRadiusSlider, _askPolygonComponent.Params.Input[1]);
                    }
                }

                if (_askPolygonComponent != null && _askSegmentsSlider != null)
                {
                    if (_askPolygonComponent.Params.Input.Count > 2)
                    {
                        EditorMapper.CreateConnection(_askSegmentsSlider, _askPolygonComponent.Params.Input[2]);
                    }
                }

                float moveX = sliderX + 450;
                float moveY = sliderY + 30;

                PointF movePosition = new PointF(moveX, moveY);
                var moveObj = EditorMapper.AddComponentByName(_document, "Move", movePosition);
                _askMoveComponent = moveObj as IGH_Component;

                if (_askPolygonComponent != null && _askMoveComponent != null)
                {
                    // Requires at least two polygon outputs; with fewer, Move is left with no
                    // geometry wire.
                    if (_askPolygonComponent.Params.Output.Count > 1 && _askMoveComponent.Params.Input.Count > 0)
                    {
                        EditorMapper.CreateConnection(_askPolygonComponent.Params.Output[1], _askMoveComponent.Params.Input[0]);
                    }
                }

                _document.ScheduleSolution(10);
                _document.NewSolution(true);
                _canvas.Refresh();

                global::InlineChat.Logging.DevelopmentLogger.LogInfo(LOGGER_NAME, "CreateAskTutorialComponents", "Ask tutorial components created successfully with intentional error");
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError(LOGGER_NAME, "CreateAskTutorialComponents", $"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Places the fixed response text in a panel 400 units below the anchor, named, multiline
        /// and at least 420 by 300, the same minimum as the instruction panel.
        /// </summary>
        private void ShowAskResponse()
        {
            if (_document == null || _canvas == null) return;

            try
            {
                float panelX = _panelPosition.X;
                float panelY = _panelPosition.Y + 400;

                PointF responsePosition = new PointF(panelX, panelY);

                // The text is fixed and matches the wiring CreateAskTutorialComponents sets up,
                // naming the Move 'G' input and the Polygon 'L' and 'P' outputs.
                string response = @"=== ✨ AI Explanation ===

Hello! I can help you with this.

The error on your Move component is happening because it's receiving the wrong type of data.

Here's the issue:
The Move component's 'G' (Geometry) input expects a geometric object to move, like a curve or a surface. Currently, you have connected the 'L' (Length) output of the Polygon component to it. The 'L' output is just a number representing the polygon's length, not the polygon curve itself.

Here is how to fix it in two simple steps:

1. Disconnect the wire that goes from the Polygon component's 'L' output to the Move component's 'G' input.

2. Create a new wire connecting the 'P' (Polygon) output of the Polygon component to the 'G' (Geometry) input of the Move component.

This will feed the actual polygon curve into the Move component, which will resolve the ""Data conversion failed"" error and correctly move your shape.";

                // A null result skips naming and sizing, and the step still completes in
                // OnCommandExecuted.
                _askResponsePanel = EditorMapper.CreatePanel(_document, responsePosition, response);
                if (_askResponsePanel != null)
                {
                    EditorMapper.SetNickName(_askResponsePanel, "AI Response");
                    _askResponsePanel.Properties.Multiline = true;
                    var responseBounds = _askResponsePanel.Attributes.Bounds;
                    _askResponsePanel.Attributes.Bounds = new RectangleF(
                        responseBounds.X,
                        responseBounds.Y,
                        Math.Max(responseBounds.Width, 420),
                        Math.Max(responseBounds.Height, 300)
                    );
                }

                _document.ScheduleSolution(10);
                _canvas.Refresh();

                global::InlineChat.Logging.DevelopmentLogger.LogInfo(LOGGER_NAME, "ShowAskResponse", "Ask response panel created successfully");
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError(LOGGER_NAME, "ShowAskResponse", $"Error: {ex.Message}");
            }
        }
    }
}
