namespace GH_Plugin.InlineChat.Tutorial
{
    /// <summary>
    /// Contains all tutorial instruction messages centralized for easy editing.
    /// </summary>
    public static class TutorialMessages
    {
        /// <summary>
        /// Welcome message shown when tutorial starts.
        /// </summary>
        public const string Welcome = "Welcome to the Ant Tutorial!\n(visit https://plugin-site.example/ for video tutorials)\n\nThis tutorial will guide you through using the /edit command to create components on the Grasshopper canvas. This can be extended to other slash commands as well.\n\nPress Shift+/ to open the inline command panel.";

        /// <summary>
        /// Instructions for typing the first command.
        /// </summary>
        public const string TypeHexagonCommand = "Type the following command and press Enter:\n\n/edit Create a hexagon\n\nThis will create a Polygon component with 6 sides.";

        /// <summary>
        /// Wrong command message when user types something other than the expected hexagon command.
        /// </summary>
        public const string WrongCommandForHexagon = "For this tutorial step, please type:\n\n/edit Create a hexagon\n\nThen press Enter to continue.";

        /// <summary>
        /// Message shown after hexagon is created, instructing to select it.
        /// </summary>
        public const string HexagonCreated = "A hexagon (Polygon with 6 sides) has been created!\n\nNow select the Polygon component on the canvas.\nPress \"Shift + /\" to open the Inline Command Panel and then type:\n\n/edit move this in z direction 10 units\n\nNote: Selected components provide context for the AI. The AI 'sees' only the parts of the definition that you have selected. With this context, the AI can understand the definition and modify the selected components or build on top of them.";

        /// <summary>
        /// Wrong command message when user types something other than the move command.
        /// </summary>
        public const string WrongCommandForMove = "For this tutorial step, please type:\n\n/edit move this in z direction 10 units\n\nMake sure you have the Polygon component selected first.";

        /// <summary>
        /// Message shown when tutorial is complete.
        /// </summary>
        public const string Complete = @"Tutorial Complete!

You've learned the basics of the /edit command. The AI will create a Move component to translate the hexagon in the Z direction.

Other commands you can use:
  /script - Generate C# or Python scripts
  /explain - Get explanations of your definition
  /ask - Ask general questions about Grasshopper
  /help - See all available commands

To get started with Ant, create an account at:
https://plugin-site.example/

Configure your API key with the /config command.

Press ESC or close this panel to exit the tutorial.
Hope you get the most out of Ant!";

        /// <summary>
        /// Panel title.
        /// </summary>
        public const string PanelTitle = "Ant Tutorial";

        /// <summary>
        /// Error message when trying to send a command during an invalid tutorial state.
        /// </summary>
        public const string InvalidTutorialState = "Please follow the tutorial instructions shown in the panel.";

        /// <summary>
        /// Message shown when tutorial exits.
        /// </summary>
        public const string TutorialExited = "Tutorial exited. You can restart anytime by dropping the Tutorial component on the canvas.";

        // ============================================================
        // /script REGION
        // ============================================================

        /// <summary>
        /// Welcome message for /script tutorial.
        /// </summary>
        public const string ScriptWelcome = @"=== /script Command Tutorial ===
(visit https://plugin-site.example/ for video tutorials)

Introduction:
This tutorial demonstrates using the /script command to generate code. We'll create a tower geometry in a C# script component.

General Guidelines:
• Add a script component (C# or Python)
• Connect input parameters and set Type Hints/Access (item/list/tree)
• Select the script component
• Execute the /script command with your requirements

Current Setup:
A C# script component has been created with connected inputs:
  - BasePolygon slider (number of sides)
  - Height slider (tower height)
The script editor shows the component's initial default code.

Steps:
1. Close the script editor
2. Select the C# component
3. Press Shift+/ to open the command panel
4. Enter:
   /script create a tower with the given inputs";

        /// <summary>
        /// Command instruction for /script tutorial.
        /// </summary>
        public const string TypeScriptCommand = "Type the following command and press Enter:\n\n/script create a tower with the given inputs\n\nMake sure the C# component is selected.";

        /// <summary>
        /// Message shown when /script command completes successfully.
        /// </summary>
        public const string ScriptComplete = @"Code Generated Successfully!

The AI will generate the C#/Python code and inject it into the script component.
The script editor shows the C# component now contains code to generate a tower based on the inputs.
You can adjust the sliders to see the tower update.

Tutorial Complete!";

        /// <summary>
        /// Wrong command message for /script tutorial.
        /// </summary>
        public const string WrongCommandForScript = "Please select the C# component and run the command:\n\n/script create a tower with the given inputs";

        // ============================================================
        // /explain REGION
        // ============================================================

        /// <summary>
        /// Welcome message for /explain tutorial.
        /// </summary>
        public const string ExplainWelcome = @"=== /explain Command Tutorial ===
(visit https://plugin-site.example/ for video tutorials)

Introduction:
This tutorial demonstrates using the /explain command to understand Grasshopper definitions. We'll explain a simple geometric transformation definition.

General Guidelines:
• Select the components you want to understand
• Press Shift+/ and enter /explain
• The AI analyzes the selected definition and provides a detailed explanation

Command Variations:
  /explain - Basic explanation of selected components
  /explain <prompt> - Targeted explanation (e.g., ""explain the data flow"")
  /explain --save - Save explanation to a panel
  /explain --save <prompt> - Save targeted explanation

Steps:
1. Select ALL components (sliders, Polygon, Move, Scale)
2. Press Shift+/ to open the command panel
3. Enter:
   /explain";

        /// <summary>
        /// Command instruction for /explain tutorial.
        /// </summary>
        public const string TypeExplainCommand = "Select all components on the canvas and type:\n\n/explain\n\nMake sure all components are selected.";

        /// <summary>
        /// Message shown when /explain command completes successfully.
        /// </summary>
        public const string ExplainComplete = @"Explanation Generated!

The AI will analyze the definition and provide a detailed explanation.
Review the explanation panel to understand:
  - Overall purpose
  - Input/output structure
  - Data flow breakdown

Tutorial Complete!";

        /// <summary>
        /// Wrong command message for /explain tutorial.
        /// </summary>
        public const string WrongCommandForExplain = "Please select all components and run the command:\n\n/explain";

        /// <summary>
        /// Mock explanation panel content for /explain tutorial.
        /// </summary>
        public const string ExplainExplanationContent = @"=== ✨ AI Explanation ===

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

        // ============================================================
        // /ask REGION
        // ============================================================

        /// <summary>
        /// Welcome message for /ask tutorial.
        /// </summary>
        public const string AskWelcome = @"=== /ask Command Tutorial ===
(visit https://plugin-site.example/ for video tutorials)

Introduction:
This tutorial demonstrates using the /ask command to get help, planning, and design suggestions for Grasshopper. We'll diagnose and fix an error in a definition.

General Guidelines:
• Select the components you need help with
• Press Shift+/ and enter /ask followed by your question
• The AI analyzes the selected definition and provides targeted help

Command Variations:
  /ask <question> - Ask any question about your definition
  /ask how to fix this? - Get help fixing errors
  /ask why is this not working? - Understand issues

Current Setup:
A definition has been created with an error. We'll use the /ask command to get AI help fixing it.

Steps:
1. Select ALL components (Radius slider, Segments slider, Polygon, and Move)
2. Press Shift+/ to open the command panel
3. Enter:
   /ask how to fix this?";

        /// <summary>
        /// Command instruction for /ask tutorial.
        /// </summary>
        public const string TypeAskCommand = "Select all components on the canvas and type:\n\n/ask how to fix this?\n\nMake sure all components are selected.";

        /// <summary>
        /// Message shown when /ask command completes successfully.
        /// </summary>
        public const string AskComplete = @"Help Response Generated!

The AI will analyze the error in your definition and provide a detailed fix.
Review the response panel to understand:
  - What the error is
  - Why it's happening
  - How to fix it step by step

Tutorial Complete!";

        /// <summary>
        /// Wrong command message for /ask tutorial.
        /// </summary>
        public const string WrongCommandForAsk = "Please select all components and run the command:\n\n/ask how to fix this?";

        /// <summary>
        /// Mock AI response content for /ask tutorial.
        /// </summary>
        public const string AskResponseContent = @"=== ✨ AI Explanation ===

Hello! I can help you with this.

The error on your Move component is happening because it's receiving the wrong type of data.

Here's the issue:
The Move component's 'G' (Geometry) input expects a geometric object to move, like a curve or a surface. Currently, you have connected the 'L' (Length) output of the Polygon component to it. The 'L' output is just a number representing the polygon's length, not the polygon curve itself.

Here is how to fix it in two simple steps:

1. Disconnect the wire that goes from the Polygon component's 'L' output to the Move component's 'G' input.

2. Create a new wire connecting the 'P' (Polygon) output of the Polygon component to the 'G' (Geometry) input of the Move component.

This will feed the actual polygon curve into the Move component, which will resolve the ""Data conversion failed"" error and correctly move your shape.";
    }
}
