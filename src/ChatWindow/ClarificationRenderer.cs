/*
 * Builds an Eto form that asks the user one or more clarification questions and reports the
 * answers back through callbacks. RenderClarificationPanel creates one FormState per panel and
 * passes it to a builder for each question's type and then to the button row. Every input handler,
 * the Submit and Skip buttons and the painters therefore share that one object. Each input writes
 * its current value into FormState under the question Id and calls UpdateSubmitState, which
 * decides from the required questions whether Submit is enabled. Submit turns the stored values
 * into ClarificationAnswer objects through CollectAnswers. Submit and Skip both set IsSubmitted
 * before calling back, so the form reports at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using GH_Plugin.InlineChat.UI;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.GraphNetwork.Core;
using GH_Plugin.InlineChat.GraphNetwork.Schema;
using GH_Plugin.InlineChat.SDK.Mappers;
using GH_Plugin.InlineChat.Utils;
using Rhino;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Renders clarification question panels in the inline chat.
    /// </summary>
    public static class ClarificationRenderer
    {
        // Platform-specific sizing
        private static readonly bool IsWindows = PlatformHelper.IsWindows;
        /// <summary>
        /// Shared by every panel for the Capture Selection, Submit and Skip captions. Each caption
        /// is measured and drawn with this same font, so the centring arithmetic matches what is
        /// painted.
        /// </summary>
        private static readonly Font ButtonFont = new Font(SystemFont.Default, 9);

        // Get current theme colors
        private static ChatThemeColors Theme => ChatThemeManager.Instance.Colors;

        /// <summary>
        /// Renders the clarification form panel.
        /// </summary>
        /// <param name="questions">List of questions to display</param>
        /// <param name="context">Optional context text</param>
        /// <param name="availableWidth">Available width for the panel</param>
        /// <param name="onSubmit">Callback when form is submitted (receives dictionary of answers)</param>
        /// <param name="onSkip">Callback when skip is clicked</param>
        /// <param name="document">Grasshopper document for component selection</param>
        /// <returns>The rendered panel control</returns>
        public static Control RenderClarificationPanel(
            List<ClarificationQuestion> questions,
            string context,
            int availableWidth,
            Action<Dictionary<string, ClarificationAnswer>> onSubmit,
            Action onSkip,
            GH_Document document = null)
        {
            // The panel background and labels take their colours from this snapshot, so they keep
            // them if the theme changes later, while the Submit and Skip painters read Theme
            // afresh on every paint.
            var colors = Theme;
            // The 48 pixels cover the horizontal padding of the outer container (12 + 12) and of
            // the form panel (12 + 12). For example, 400 available gives 352 for text, and
            // anything below 148 is clamped to the 100 minimum.
            int textWidth = Math.Max(availableWidth - 48, 100);

            // State for collecting answers
            var state = new FormState
            {
                Questions = questions ?? new List<ClarificationQuestion>(),
                OnSubmit = onSubmit,
                OnSkip = onSkip,
                IsSubmitEnabled = false,
                Document = document
            };

            // Container
            var container = new Panel
            {
                Padding = new Padding(12, 4, 12, 4)
            };

            // The inner panel carries the bubble background; the outer container only adds a
            // margin around it.
            var formPanel = new Panel
            {
                BackgroundColor = colors.AssistantBubble,
                Padding = new Padding(12, 10)
            };

            // Stacks the context, the questions and the button row in that order; stretch
            // alignment lets text areas and rows use the full inner width.
            var layout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Spacing = 10
            };

            // Context text (if any)
            if (!string.IsNullOrEmpty(context))
            {
                // The fixed width gives word wrapping a bound to wrap against.
                var contextLabel = new Label
                {
                    Text = context,
                    Wrap = WrapMode.Word,
                    TextColor = colors.SecondaryText,
                    Font = new Font(SystemFont.Default, 10),
                    Width = textWidth,
                    TextAlignment = TextAlignment.Left
                };
                layout.Items.Add(new StackLayoutItem(contextLabel, HorizontalAlignment.Stretch));
            }

            // Render each question
            for (int i = 0; i < state.Questions.Count; i++)
            {
                // The index only feeds the numbered prefix. All answer bookkeeping is keyed by
                // question.Id, so two questions with the same Id share one answer slot.
                var question = state.Questions[i];
                var questionPanel = RenderQuestion(question, i, state, textWidth);
                layout.Items.Add(new StackLayoutItem(questionPanel, HorizontalAlignment.Stretch));
            }

            // Button row
            var buttonRow = CreateButtonRow(state);
            // Added last so it sits under every question. This call also assigns
            // state.SubmitButton and state.SkipButton, which are null until then.
            layout.Items.Add(new StackLayoutItem(buttonRow, HorizontalAlignment.Stretch));

            // By now the builders have put any default answers into AnswerData. The
            // UpdateSubmitState call below computes the starting Submit state from them, so a form
            // whose required questions all have defaults starts with Submit enabled.
            formPanel.Content = layout;
            container.Content = formPanel;

            // Initial state update
            UpdateSubmitState(state);

            return container;
        }

        /// <summary>
        /// Mutable state for one rendered panel. Every event handler and painter closes over the
        /// same instance, and IsSubmitted is never cleared, so one panel yields one submission or
        /// skip.
        /// </summary>
        private class FormState
        {
            /// <summary>
            /// Never null once RenderClarificationPanel has run, because a null list is replaced
            /// with an empty one.
            /// </summary>
            public List<ClarificationQuestion> Questions;
            public Action<Dictionary<string, ClarificationAnswer>> OnSubmit;
            public Action OnSkip;
            /// <summary>
            /// Raw value per question Id: the option value or Other text for choice, "true" or
            /// "false" for yes_no, the typed text, or the schema JSON for component_selection. A
            /// question with no entry counts as unanswered.
            /// </summary>
            public Dictionary<string, object> AnswerData = new Dictionary<string, object>();
            /// <summary>
            /// Once true it stays true. The Submit, Skip and Capture handlers all check it, so the
            /// callbacks cannot fire twice.
            /// </summary>
            public bool IsSubmitted = false;
            /// <summary>
            /// Recomputed by UpdateSubmitState whenever an input changes, even after submission, so
            /// the Submit handler and painter also test IsSubmitted.
            /// </summary>
            public bool IsSubmitEnabled = false;
            // Track which "Other" option is selected per question
            public Dictionary<string, bool> OtherSelected = new Dictionary<string, bool>();
            // Track component schemas selected per question
            public Dictionary<string, string> ComponentSchemas = new Dictionary<string, string>();
            // Track component selection counts per question
            public Dictionary<string, int> ComponentSelectionCounts = new Dictionary<string, int>();
            /// <summary>
            /// Both buttons stay null until CreateButtonRow runs. UpdateSubmitState calls made
            /// while the questions are still being built find SubmitButton null, which is why it
            /// invalidates through the null-conditional operator.
            /// </summary>
            public Drawable SubmitButton;
            public Drawable SkipButton;
            /// <summary>
            /// Set by MouseEnter and MouseLeave and read only by the painters to pick the hover
            /// colour.
            /// </summary>
            public bool IsSubmitHovered = false;
            public bool IsSkipHovered = false;
            /// <summary>
            /// Optional. Only the component_selection capture uses it, and it shows an error in its
            /// status label when this is null.
            /// </summary>
            public GH_Document Document;
        }

        /// <summary>
        /// Renders a single question based on its type.
        /// </summary>
        private static Control RenderQuestion(
            ClarificationQuestion question,
            int index,
            FormState state,
            int textWidth)
        {
            var questionLayout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Spacing = 6
            };

            // Question text
            string questionText = state.Questions.Count > 1 ? $"Q{index + 1}: {question.Text}" : question.Text;
            // Questions are numbered only when there are several. With three questions the second
            // reads "Q2: ..."; a lone question shows its text unchanged.
            var questionLabel = new Label
            {
                Text = questionText,
                Font = new Font(SystemFont.Bold, 11),
                TextColor = Theme.PrimaryText,
                Wrap = WrapMode.Word,
                Width = textWidth,
                TextAlignment = TextAlignment.Left
            };
            questionLayout.Items.Add(new StackLayoutItem(questionLabel, HorizontalAlignment.Stretch));

            // Required indicator
            if (question.Required)
            {
                // Only a visual marker. UpdateSubmitState is what keeps Submit disabled until
                // required questions are answered.
                var requiredLabel = new Label
                {
                    Text = "Required",
                    Font = new Font(SystemFont.Default, 8),
                    TextColor = Theme.ModeIndicatorText,
                    TextAlignment = TextAlignment.Left
                };
                questionLayout.Items.Add(requiredLabel);
            }

            // Question input based on type
            Control inputControl;
            // Type strings must match exactly, including case. UpdateSubmitState and
            // CollectAnswers switch on the same four strings. A type added here but not matched
            // there is treated as answered and returns an empty answer.
            switch (question.Type)
            {
                case "choice":
                    inputControl = CreateChoiceControl(question, state, textWidth);
                    break;
                case "yes_no":
                    inputControl = CreateYesNoControl(question, state);
                    break;
                case "text":
                    inputControl = CreateTextControl(question, state, textWidth);
                    break;
                case "component_selection":
                    inputControl = CreateComponentSelectionControl(question, state, textWidth);
                    break;
                default:
                    // Unknown types get no input. UpdateSubmitState counts them as answered even
                    // when Required, and CollectAnswers returns an answer holding only the
                    // QuestionId.
                    inputControl = new Label { Text = "Unknown question type", TextColor = Theme.ErrorText, TextAlignment = TextAlignment.Left };
                    break;
            }
            questionLayout.Items.Add(new StackLayoutItem(inputControl, HorizontalAlignment.Stretch));

            return questionLayout;
        }

        /// <summary>
        /// Creates radio button control for choice questions.
        /// </summary>
        private static Control CreateChoiceControl(
            ClarificationQuestion question,
            FormState state,
            int textWidth)
        {
            var colors = Theme;
            var radioGroup = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Spacing = 4
            };

            // The first option becomes the group controller for every later button, Other
            // included, so all choices form one mutually exclusive group.
            RadioButton firstRadioButton = null;
            RadioButton otherButton = null;
            // Stays null through the option loop and is assigned afterwards. The option handlers
            // read this variable only when they run, so they see the text area on user clicks. A
            // handler run during construction still sees null, hence the null check there.
            TextArea otherTextArea = null;

            // Initialize Other tracking
            state.OtherSelected[question.Id] = false;

            // Standard options
            var options = question.Options ?? new List<ClarificationOption>();
            // A null Options list leaves only the Other choice. The Other button then gets a null
            // controller and forms a group of its own.
            foreach (var option in options)
            {
                // Container for this option: radio + label row, then description below
                var optionContainer = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Spacing = 2
                };

                // Horizontal row: radio button + label (label to the right of radio)
                var radioButton = new RadioButton(firstRadioButton)
                {
                    Tag = option.Value
                };

                // The first button was created with a null controller and now becomes the
                // controller that later buttons join.
                if (firstRadioButton == null)
                    firstRadioButton = radioButton;

                // Only the change to checked is acted on; a notification that this button was
                // unchecked changes nothing.
                radioButton.CheckedChanged += (s, e) =>
                {
                    if (radioButton.Checked)
                    {
                        // Choosing a standard option replaces any Other text in AnswerData and
                        // clears the Other flag, so CollectAnswers reports it as SelectedOption.
                        // The Other text area keeps its text but is disabled.
                        state.AnswerData[question.Id] = option.Value;
                        state.OtherSelected[question.Id] = false;
                        if (otherTextArea != null)
                            otherTextArea.Enabled = false;
                        UpdateSubmitState(state);
                    }
                };

                // Set default if specified
                if (!string.IsNullOrEmpty(question.DefaultValue) && option.Value == question.DefaultValue)
                {
                    // The default is matched by exact, case-sensitive value. AnswerData is also
                    // written directly, so the default is recorded whether or not setting Checked
                    // raises the handler.
                    radioButton.Checked = true;
                    state.AnswerData[question.Id] = option.Value;
                }

                var optionLabel = new Label
                {
                    Text = option.Label,
                    TextColor = colors.PrimaryText,
                    TextAlignment = TextAlignment.Left
                };

                // Horizontal layout: [radio] [label] to the right
                var optionRow = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    VerticalContentAlignment = VerticalAlignment.Top,
                    Spacing = 4
                };
                // The MouseDown handler on this row checks the radio, so a click on the label text
                // selects the option too.
                optionRow.Items.Add(radioButton);
                optionRow.Items.Add(optionLabel);

                // Make row clickable to select radio button
                optionRow.MouseDown += (s, e) => radioButton.Checked = true;

                optionContainer.Items.Add(new StackLayoutItem(optionRow, HorizontalAlignment.Stretch));

                // Description indented below the radio + label row
                if (!string.IsNullOrEmpty(option.Description))
                {
                    // The width is 20 less than the text width to allow for the 20-pixel indent of
                    // descPanel, with a floor of 80. At a textWidth of 352 the description wraps
                    // at 332.
                    var descLabel = new Label
                    {
                        Text = option.Description,
                        Font = new Font(SystemFont.Default, 9),
                        TextColor = colors.SecondaryText,
                        Wrap = WrapMode.Word,
                        Width = Math.Max(textWidth - 20, 80),
                        TextAlignment = TextAlignment.Left
                    };

                    // Indent description to align with label text (after radio + spacing)
                    var descPanel = new Panel
                    {
                        Padding = new Padding(20, 0, 0, 0), // Indent
                        Content = descLabel
                    };
                    optionContainer.Items.Add(new StackLayoutItem(descPanel, HorizontalAlignment.Stretch));
                }

                radioGroup.Items.Add(new StackLayoutItem(optionContainer, HorizontalAlignment.Stretch));
            }

            // "Other" option
            {
                var otherOptionContainer = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Spacing = 4
                };

                // Joins the same group through firstRadioButton, so checking Other unchecks any
                // standard option.
                otherButton = new RadioButton(firstRadioButton)
                {
                    Tag = "__other__"
                };

                var otherLabel = new Label
                {
                    Text = "Other",
                    TextColor = colors.PrimaryText,
                    TextAlignment = TextAlignment.Left
                };

                var otherRow = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    VerticalContentAlignment = VerticalAlignment.Top,
                    Spacing = 4
                };
                otherRow.Items.Add(otherButton);
                otherRow.Items.Add(otherLabel);

                // Make row clickable
                otherRow.MouseDown += (s, e) => otherButton.Checked = true;

                otherOptionContainer.Items.Add(new StackLayoutItem(otherRow, HorizontalAlignment.Stretch));

                // Other text input (initially disabled)
                otherTextArea = new TextArea
                {
                    Height = 36,
                    Wrap = true,
                    Enabled = false,
                    BackgroundColor = colors.InputBackground,
                    TextColor = colors.InputText,
                    Border = BorderType.None
                };

                // The 20-pixel left padding lines the text area up with the option descriptions.
                var otherTextPanel = new Panel
                {
                    Padding = new Padding(20, 2, 0, 0),
                    Content = otherTextArea
                };

                otherOptionContainer.Items.Add(new StackLayoutItem(otherTextPanel, HorizontalAlignment.Stretch));

                // Checking Other copies the current text into AnswerData, even when it is empty,
                // and sets the flag that CollectAnswers uses to route it to TextValue. An empty
                // Other on a required question keeps Submit disabled.
                otherButton.CheckedChanged += (s, e) =>
                {
                    if (otherButton.Checked)
                    {
                        otherTextArea.Enabled = true;
                        otherTextArea.Focus();
                        state.AnswerData[question.Id] = otherTextArea.Text;
                        state.OtherSelected[question.Id] = true;
                        UpdateSubmitState(state);
                    }
                };

                // Edits are recorded only while Other is checked, so text left in the area does
                // not replace a standard option chosen later.
                otherTextArea.TextChanged += (s, e) =>
                {
                    if (otherButton.Checked)
                    {
                        state.AnswerData[question.Id] = otherTextArea.Text;
                        UpdateSubmitState(state);
                    }
                };

                radioGroup.Items.Add(new StackLayoutItem(otherOptionContainer, HorizontalAlignment.Stretch));
            }

            return radioGroup;
        }

        /// <summary>
        /// Creates Yes/No toggle control.
        /// </summary>
        private static Control CreateYesNoControl(
            ClarificationQuestion question,
            FormState state)
        {
            var colors = Theme;
            var container = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 20
            };

            // Yes has no controller and acts as the controller for No, so the two are exclusive.
            // Without a default neither starts checked, and the question has no AnswerData entry
            // until one is picked.
            var yesButton = new RadioButton { Tag = "true" };
            var yesLabel = new Label
            {
                Text = "Yes",
                TextColor = colors.PrimaryText,
                TextAlignment = TextAlignment.Left
            };
            var yesRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Top,
                Spacing = 4
            };
            yesRow.Items.Add(yesButton);
            yesRow.Items.Add(yesLabel);
            yesRow.MouseDown += (s, e) => yesButton.Checked = true;

            var noButton = new RadioButton(yesButton) { Tag = "false" };
            var noLabel = new Label
            {
                Text = "No",
                TextColor = colors.PrimaryText,
                TextAlignment = TextAlignment.Left
            };
            var noRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Top,
                Spacing = 4
            };
            noRow.Items.Add(noButton);
            noRow.Items.Add(noLabel);
            noRow.MouseDown += (s, e) => noButton.Checked = true;

            // Answers are stored as the strings "true" and "false", not booleans, and
            // CollectAnswers passes them on unchanged as TextValue.
            yesButton.CheckedChanged += (s, e) =>
            {
                if (yesButton.Checked)
                {
                    state.AnswerData[question.Id] = "true";
                    UpdateSubmitState(state);
                }
            };

            noButton.CheckedChanged += (s, e) =>
            {
                if (noButton.Checked)
                {
                    state.AnswerData[question.Id] = "false";
                    UpdateSubmitState(state);
                }
            };

            // Set default
            if (!string.IsNullOrEmpty(question.DefaultValue))
            {
                // The check is case-insensitive and accepts only "true" or "yes". Any other
                // non-empty default, such as "Y" or "1", selects No.
                if (question.DefaultValue.ToLower() == "true" || question.DefaultValue.ToLower() == "yes")
                {
                    yesButton.Checked = true;
                    state.AnswerData[question.Id] = "true";
                }
                else
                {
                    noButton.Checked = true;
                    state.AnswerData[question.Id] = "false";
                }
            }

            container.Items.Add(yesRow);
            container.Items.Add(noRow);

            return container;
        }

        /// <summary>
        /// Creates text input control.
        /// </summary>
        private static Control CreateTextControl(
            ClarificationQuestion question,
            FormState state,
            int textWidth)
        {
            var colors = Theme;
            // The area starts with the default text. TextChanged is attached only afterwards, so
            // the default is recorded by the explicit assignment below rather than by the event.
            var textArea = new TextArea
            {
                Height = 36,
                Wrap = true,
                Text = question.DefaultValue ?? "",
                BackgroundColor = colors.InputBackground,
                TextColor = colors.InputText,
                Border = BorderType.None
            };

            // An empty or null default leaves no AnswerData entry, which UpdateSubmitState treats
            // as unanswered.
            if (!string.IsNullOrEmpty(question.DefaultValue))
            {
                state.AnswerData[question.Id] = question.DefaultValue;
            }

            // Each edit stores the full text. A required answer made only of spaces still counts
            // as unanswered, because UpdateSubmitState uses IsNullOrWhiteSpace for text.
            textArea.TextChanged += (s, e) =>
            {
                state.AnswerData[question.Id] = textArea.Text;
                UpdateSubmitState(state);
            };

            return textArea;
        }

        /// <summary>
        /// Creates component selection control with capture button.
        /// </summary>
        private static Control CreateComponentSelectionControl(
            ClarificationQuestion question,
            FormState state,
            int textWidth)
        {
            var colors = Theme;
            var container = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Spacing = 6
            };

            // Hint text
            if (!string.IsNullOrEmpty(question.ComponentSelectionHint))
            {
                var hintLabel = new Label
                {
                    Text = question.ComponentSelectionHint,
                    Font = new Font(SystemFont.Default, 9),
                    TextColor = colors.SecondaryText,
                    Wrap = WrapMode.Word,
                    Width = textWidth,
                    TextAlignment = TextAlignment.Left
                };
                container.Items.Add(new StackLayoutItem(hintLabel, HorizontalAlignment.Stretch));
            }

            // Status label (declared BEFORE captureButton so closure can reference it)
            var statusLabel = new Label
            {
                Text = "No components selected",
                Font = new Font(SystemFont.Default, 9),
                TextColor = colors.SecondaryText,
                TextAlignment = TextAlignment.Left
            };

            // Capture button using Drawable with themed custom painting
            int btnWidth = IsWindows ? 140 : 150;
            // The Drawable size matches the painted rectangle, so the rounded fill covers the
            // whole button.
            int btnHeight = 28;

            // Drawn by hand: Paint fills a rounded rectangle and centres the caption, and the
            // hover flag below switches the fill colour.
            var captureButton = new Drawable
            {
                Size = new Size(btnWidth, btnHeight),
                Cursor = Cursors.Pointer
            };

            // A local flag captured by the Paint, MouseEnter and MouseLeave closures, so each
            // capture button tracks its own hover.
            bool isCaptureHovered = false;

            captureButton.Paint += (s, e) =>
            {
                e.Graphics.AntiAlias = true;
                // Uses the colours taken at render time, whereas PaintSubmitButton reads Theme on
                // every paint.
                var bg = isCaptureHovered ? colors.AccentPrimaryHover : colors.AccentPrimary;
                var fg = colors.AccentText;
                var rect = new RectangleF(0, 0, btnWidth, btnHeight);

                using (var path = GraphicsPath.GetRoundRect(rect, 10))
                {
                    e.Graphics.FillPath(bg, path);
                }

                string text = "Capture Selection";
                var textSize = e.Graphics.MeasureString(ButtonFont, text);
                // DrawText positions the text by its top-left corner, so the offsets centre it.
                // With width 140 and a caption 100 wide, tx = 20; with height 28 and text 14 high,
                // ty = 7, raised to 6 on Windows.
                float tx = (float)Math.Round((btnWidth - textSize.Width) / 2f);
                float ty = (float)Math.Round((btnHeight - textSize.Height) / 2f);
                if (IsWindows) ty -= 1;
                e.Graphics.DrawText(ButtonFont, fg, tx, ty, text);
            };

            // Invalidate forces a repaint so the new hover colour shows at once.
            captureButton.MouseEnter += (s, e) => { isCaptureHovered = true; captureButton.Invalidate(); };
            captureButton.MouseLeave += (s, e) => { isCaptureHovered = false; captureButton.Invalidate(); };

            captureButton.MouseDown += (s, e) =>
            {
                // Ignores non-primary clicks and clicks after Submit or Skip, so a finished form
                // cannot change its captured schema.
                if (e.Buttons != MouseButtons.Primary || state.IsSubmitted) return;

                if (state.Document == null)
                {
                    statusLabel.Text = "Error: No document available";
                    statusLabel.TextColor = colors.ErrorText;
                    return;
                }

                // State is updated only after the schema JSON has been built, so an error while
                // reading the selection or building the graph leaves any earlier capture in place.
                // The message is shown in the status label.
                try
                {
                    // Get selected objects from canvas
                    var selectedObjects = DocumentMapper.GetSelectedObjects(state.Document);

                    // If no components selected, update status label and stay in place
                    // User must manually select on canvas and click capture again
                    if (selectedObjects == null || selectedObjects.Count == 0)
                    {
                        // An empty canvas selection only changes the status text; a schema
                        // captured earlier stays stored.
                        statusLabel.Text = "No components selected on canvas. Please select components and try again.";
                        statusLabel.TextColor = colors.ErrorText;
                        return;
                    }

                    // Build graph network and extract schema
                    var graphNetworkBuilder = new GraphNetworkBuilder(
                        state.Document,
                        GraphNetworkBuildConfig.Minimal
                    );

                    // Builds a graph of only the selected objects with the minimal build
                    // configuration, then extracts an edit schema and serialises it to JSON.
                    var graphNetwork = graphNetworkBuilder.Build("", selectedObjects);
                    var editSchema = GraphNetworkSchemaExtractor.ExtractEditSchema(graphNetwork);
                    var schemaJson = GraphNetworkSchemaExtractor.ToJson(editSchema);

                    // Store the schema for this question and update label to confirm capture
                    state.ComponentSchemas[question.Id] = schemaJson;
                    // A new capture overwrites the previous one. The JSON is stored twice:
                    // ComponentSchemas is what UpdateSubmitState and CollectAnswers read, and the
                    // AnswerData entry lets CollectAnswers reach the component_selection case.
                    state.ComponentSelectionCounts[question.Id] = selectedObjects.Count;
                    state.AnswerData[question.Id] = schemaJson;

                    // Build component names list for confirmation message
                    var componentNames = selectedObjects
                        .Select(obj => ComponentMapper.GetName(obj))
                        .Where(n => !string.IsNullOrEmpty(n))
                        .ToList();

                    // Lists at most three names: the names A, B, C, D give "A, B, C +1 more".
                    // Objects without a name are left out of this list, but the count in the
                    // message covers every selected object.
                    string namesSummary = componentNames.Count <= 3
                        ? string.Join(", ", componentNames)
                        : string.Join(", ", componentNames.Take(3)) + $" +{componentNames.Count - 3} more";

                    statusLabel.Text = $"{selectedObjects.Count} component(s) captured: {namesSummary}";
                    statusLabel.TextColor = colors.PrimaryText;

                    // Rechecks Submit now that this question has a schema.
                    UpdateSubmitState(state);
                }
                catch (Exception ex)
                {
                    statusLabel.Text = $"Error capturing selection: {ex.Message}";
                    statusLabel.TextColor = colors.ErrorText;
                }
            };

            // The button is centred and the status text stretches below it.
            container.Items.Add(new StackLayoutItem(captureButton, HorizontalAlignment.Center));
            container.Items.Add(new StackLayoutItem(statusLabel, HorizontalAlignment.Stretch));

            return container;
        }

        /// <summary>
        /// Creates the submit/skip button row.
        /// </summary>
        private static Control CreateButtonRow(FormState state)
        {
            var colors = Theme;

            int btnHeight = 28;
            // Widths differ per platform. The paint handlers receive the same width and height, so
            // the rounded rectangle fills the Drawable exactly.
            int submitWidth = IsWindows ? 80 : 90;
            int skipWidth = IsWindows ? 100 : 110;

            // Submit button - Drawable with themed custom painting
            state.SubmitButton = new Drawable
            {
                Size = new Size(submitWidth, btnHeight),
                Cursor = Cursors.Pointer
            };

            // The painter reads the state, so every handler that changes the state calls
            // Invalidate to refresh the button.
            state.SubmitButton.Paint += (s, e) => PaintSubmitButton(e.Graphics, state, submitWidth, btnHeight);

            state.SubmitButton.MouseDown += (s, e) =>
            {
                // Acts only on a primary click while Submit is enabled and nothing has been
                // submitted or skipped.
                if (e.Buttons == MouseButtons.Primary && state.IsSubmitEnabled && !state.IsSubmitted)
                {
                    // IsSubmitted is set before the callback runs, so later clicks on either
                    // button are ignored. Both buttons are redrawn in their disabled look.
                    state.IsSubmitted = true;
                    state.IsSubmitEnabled = false;
                    state.SubmitButton.Invalidate();
                    state.SkipButton.Invalidate();

                    // Answers reflect the state at the moment of the click. OnSubmit may be null,
                    // and then nothing is reported.
                    var answers = CollectAnswers(state);
                    state.OnSubmit?.Invoke(answers);
                }
            };
            state.SubmitButton.MouseEnter += (s, e) => { state.IsSubmitHovered = true; state.SubmitButton.Invalidate(); };
            state.SubmitButton.MouseLeave += (s, e) => { state.IsSubmitHovered = false; state.SubmitButton.Invalidate(); };

            // Skip button - Drawable with themed custom painting
            state.SkipButton = new Drawable
            {
                Size = new Size(skipWidth, btnHeight),
                Cursor = Cursors.Pointer
            };

            state.SkipButton.Paint += (s, e) => PaintSkipButton(e.Graphics, state, skipWidth, btnHeight);

            state.SkipButton.MouseDown += (s, e) =>
            {
                // Skip needs no answers; it is blocked only after Submit or Skip has been used.
                if (e.Buttons == MouseButtons.Primary && !state.IsSubmitted)
                {
                    state.IsSubmitted = true;
                    state.IsSubmitEnabled = false;
                    state.SubmitButton.Invalidate();
                    state.SkipButton.Invalidate();

                    state.OnSkip?.Invoke();
                }
            };
            state.SkipButton.MouseEnter += (s, e) => { state.IsSkipHovered = true; state.SkipButton.Invalidate(); };
            state.SkipButton.MouseLeave += (s, e) => { state.IsSkipHovered = false; state.SkipButton.Invalidate(); };

            // Use TableLayout with explicit column sizes for better control
            var buttonRow = new TableLayout
            {
                Spacing = new Size(8, 0),
                Rows =
                {
                    new TableRow(
                        new TableCell(null, true),  // Spacer column (expands)
                        new TableCell(state.SkipButton, false),
                        new TableCell(state.SubmitButton, false)
                    )
                }
            };

            // The layout above puts an empty scaling cell first, which pushes Skip and Submit to
            // the right edge with 8 pixels between them.
            return buttonRow;
        }

        /// <summary>
        /// Paints the Submit button with themed colors and proper hover/disabled states.
        /// </summary>
        private static void PaintSubmitButton(Graphics g, FormState state, int width, int height)
        {
            g.AntiAlias = true;
            var colors = Theme;

            // The disabled look takes precedence over hover: after submission, or while a required
            // answer is missing, the button stays grey wherever the mouse is.
            Color bgColor, fgColor;
            if (state.IsSubmitted || !state.IsSubmitEnabled)
            {
                bgColor = colors.DisabledBackground;
                fgColor = colors.DisabledText;
            }
            else if (state.IsSubmitHovered)
            {
                bgColor = colors.AccentPrimaryHover;
                fgColor = colors.AccentText;
            }
            else
            {
                bgColor = colors.AccentPrimary;
                fgColor = colors.AccentText;
            }

            var rect = new RectangleF(0, 0, width, height);
            using (var path = GraphicsPath.GetRoundRect(rect, 10))
            {
                g.FillPath(bgColor, path);
            }

            // Draw text centered — Drawable.DrawText places at the text's TOP-LEFT corner
            string text = "Submit";
            var textSize = g.MeasureString(ButtonFont, text);
            // For example, width 80 and a caption 40 wide give tx = 20. Math.Round keeps the text
            // on whole pixels.
            float tx = (float)Math.Round((width - textSize.Width) / 2f);
            float ty = (float)Math.Round((height - textSize.Height) / 2f);
            // On Windows the text is raised one pixel, the same offset the other two painters
            // apply.
            if (IsWindows) ty -= 1;
            g.DrawText(ButtonFont, fgColor, tx, ty, text);
        }

        /// <summary>
        /// Paints the Skip button with themed colors and proper hover/disabled states.
        /// </summary>
        private static void PaintSkipButton(Graphics g, FormState state, int width, int height)
        {
            g.AntiAlias = true;
            var colors = Theme;

            Color bgColor, fgColor;
            // Skip turns grey only after submission; missing answers do not affect it.
            if (state.IsSubmitted)
            {
                bgColor = colors.DisabledBackground;
                fgColor = colors.DisabledText;
            }
            else if (state.IsSkipHovered)
            {
                bgColor = colors.SecondaryButtonHoverBackground;
                fgColor = colors.SecondaryButtonText;
            }
            else
            {
                bgColor = colors.SecondaryButtonBackground;
                fgColor = colors.SecondaryButtonText;
            }

            var rect = new RectangleF(0, 0, width, height);
            using (var path = GraphicsPath.GetRoundRect(rect, 10))
            {
                g.FillPath(bgColor, path);
            }

            // Draw text centered — text size computed with same ButtonFont as DrawText
            string text = "Skip";
            var textSize = g.MeasureString(ButtonFont, text);
            // With the Windows width of 100 and a caption 30 wide, tx = 35.
            float tx = (float)Math.Round((width - textSize.Width) / 2f);
            float ty = (float)Math.Round((height - textSize.Height) / 2f);
            if (IsWindows) ty -= 1;  // Cross-platform offset adjustment
            g.DrawText(ButtonFont, fgColor, tx, ty, text);
        }

        /// <summary>
        /// Checks if all required questions have answers and updates submit button state.
        /// </summary>
        private static void UpdateSubmitState(FormState state)
        {
            // Starts true and stops at the first required question that is unanswered. Optional
            // questions never count, so a form with no required questions, or with no questions at
            // all, enables Submit.
            bool allRequiredComplete = true;

            foreach (var question in state.Questions)
            {
                if (!question.Required)
                    continue;

                // A missing entry means unanswered, for example a yes_no question without a
                // default before either radio is picked.
                if (!state.AnswerData.TryGetValue(question.Id, out var answer))
                {
                    allRequiredComplete = false;
                    break;
                }

                // Check for empty/null answers based on type
                bool isAnswered = question.Type switch
                {
                    "choice" => answer != null && !string.IsNullOrEmpty(answer.ToString()),
                    "yes_no" => answer != null && !string.IsNullOrEmpty(answer.ToString()),
                    "text" => answer != null && !string.IsNullOrWhiteSpace(answer.ToString()),
                    "component_selection" => state.ComponentSchemas.ContainsKey(question.Id) && !string.IsNullOrEmpty(state.ComponentSchemas[question.Id]),
                    _ => true
                };

                // choice and yes_no accept any non-empty string, and text rejects whitespace-only
                // input. component_selection checks the stored schema rather than AnswerData, and
                // any other type passes.
                if (!isAnswered)
                {
                    allRequiredComplete = false;
                    break;
                }
            }

            // Written even after submission, but the Submit handler and painter also check
            // IsSubmitted, so this cannot reopen a used form.
            state.IsSubmitEnabled = allRequiredComplete;

            // Redraw button to reflect new enabled/disabled state
            state.SubmitButton?.Invalidate();
        }

        /// <summary>
        /// Collects all answers from the form and converts to ClarificationAnswer objects.
        /// </summary>
        private static Dictionary<string, ClarificationAnswer> CollectAnswers(FormState state)
        {
            // Every question gets an entry keyed by its Id, answered or not; an unanswered one
            // carries only QuestionId. Questions with the same Id share one AnswerData slot, and
            // the later one replaces the earlier entry here.
            var answers = new Dictionary<string, ClarificationAnswer>();

            foreach (var question in state.Questions)
            {
                var answer = new ClarificationAnswer { QuestionId = question.Id };

                // Without an AnswerData entry nothing beyond the Id is filled in, even for
                // component_selection.
                if (state.AnswerData.TryGetValue(question.Id, out var value))
                {
                    switch (question.Type)
                    {
                        case "choice":
                            // Check if "Other" was selected
                            if (state.OtherSelected.TryGetValue(question.Id, out var isOther) && isOther)
                            {
                                // Other text goes to TextValue with SelectedOption cleared; a
                                // standard choice goes to SelectedOption and leaves TextValue
                                // unset.
                                answer.TextValue = value?.ToString();
                                answer.SelectedOption = null;
                            }
                            else
                            {
                                answer.SelectedOption = value?.ToString();
                            }
                            break;
                        case "yes_no":
                            // Yes/no answers arrive here as the text "true" or "false".
                            answer.TextValue = value?.ToString();
                            break;
                        case "text":
                            answer.TextValue = value?.ToString();
                            break;
                        case "component_selection":
                            // The schema JSON goes to SelectedComponentsSchema, and TextValue gets
                            // a summary built from the count stored with each capture, so three
                            // captured objects give "Selected 3 components".
                            if (state.ComponentSchemas.TryGetValue(question.Id, out var componentSchema))
                            {
                                answer.SelectedComponentsSchema = componentSchema;
                                // Get component selection count from stored count
                                state.ComponentSelectionCounts.TryGetValue(question.Id, out int selectionCount);
                                answer.TextValue = $"Selected {selectionCount} components";
                            }
                            break;
                    }
                }

                answers[question.Id] = answer;
            }

            return answers;
        }
    }
}
