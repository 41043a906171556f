/*
 * Implements the "test" chat command, which reports whether the backend is reachable. It writes
 * the effective backend URL and timeout into a panel with a "Checking" placeholder. It then asks
 * the backend client whether the backend is available. If not, it probes a fixed list of local
 * addresses directly on their /livez path. The same panel is then rewritten with the full report
 * through UpdatePanelMessage. The selection is saved before the checks and restored in a finally
 * block, with start and end logging, so both happen even when a check throws.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Drawing;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using GH_Plugin.InlineChat.Commands.Utilities;

namespace GH_Plugin.InlineChat.Commands
{
    /// <summary>
    /// Command that tests backend connectivity (developer-only)
    /// </summary>
    public class TestBackendCommand : CommandBase
    {
        public TestBackendCommand(CommandContext context) : base(context) { }
        
        public override string CommandName => "test";
        public override bool RequiresBackend => false; // This command specifically tests backend
        
        public override async Task ExecuteAsync(GH_Canvas canvas, string arguments, PointF? chatLocation)
        {
            var doc = canvas.Document;
            Context.Document = doc;
            
            StoreCurrentSelection(doc);
            LogCommandStart(arguments);
            
            try
            {
                string displayMessage = 
                    "Testing Backend Connection (Developer Mode)...\n\n";
                    
                // The report starts with the settings in effect, so a failure below can be matched
                // against the URL and timeout actually used.
                displayMessage += $"Backend URL: {Configuration.DevelopmentSettings.Instance.GetEffectiveBackendUrl()}\n";
                displayMessage += $"Timeout: {Context.BackendConfig.TimeoutSeconds} seconds\n\n";
                
                // Create display panel
                GH_Panel displayPanel = CommandUtilities.CreatePanelWithMessage(
                    canvas, 
                    displayMessage + "Checking backend availability...", 
                    "Backend Test", 
                    chatLocation,
                    Context.CurrentCommand);
                
                // Test backend availability
                bool isAvailable;
                // The client is typed dynamic, so IsBackendAvailableAsync is resolved at runtime.
                // A missing member throws, skips the panel update and still runs the finally
                // block. The using block disposes the client right after this single call.
                using (dynamic backendClient = Context.GetBackendClient())
                {
                    isAvailable = await backendClient.IsBackendAvailableAsync();
                }
                
                if (isAvailable)
                {
                    displayMessage += "✅ Backend is AVAILABLE and responding!\n";
                    displayMessage += "\nYou can now use:\n";
                    displayMessage += "/explain - Get AI explanations\n";
                    displayMessage += "/debug - Debug your definition\n";
                    displayMessage += "/script - Generate script code";
                }
                else
                {
                    // This branch only runs when the configured client reports false. An exception
                    // from the availability check never reaches it.
                    displayMessage += "❌ Backend is NOT AVAILABLE via configured URL\n\n";
                    
                    // Test raw HTTP connection
                    displayMessage += "Testing raw HTTP connections...\n";
                    
                    // The addresses are tried in this order, and the loop stops at the first one
                    // that answers with a success status.
                    string[] testUrls = new[]
                    {
                        "http://localhost:5000",
                        "https://localhost:5001",
                        "http://localhost:8451"
                    };
                    
                    bool anySuccess = false;
                    foreach (var url in testUrls)
                    {
                        try
                        {
                            // A fresh client with a 5-second timeout is made for each address, so
                            // three unreachable addresses take about 15 seconds at most. A timeout
                            // surfaces as an exception and is reported by the catch below.
                            using (var client = new HttpClient())
                            {
                                client.Timeout = TimeSpan.FromSeconds(5);
                                var response = await client.GetAsync($"{url}/livez");
                                // A reply with a non-success status adds no line to the report.
                                // The loop simply moves on to the next address.
                                if (response.IsSuccessStatusCode)
                                {
                                    var content = await response.Content.ReadAsStringAsync();
                                    displayMessage += $"✅ Raw connection SUCCESS: {url}\n";
                                    displayMessage += $"Response: {content}\n\n";
                                    anySuccess = true;
                                    break;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Any exception, such as a refused connection or a timeout, is
                            // reported as a failure for that address only, and the loop continues.
                            displayMessage += $"❌ Raw connection failed: {url}\n";
                        }
                    }
                    
                    // The troubleshooting hints appear only when every direct probe failed or
                    // returned a non-success status.
                    if (!anySuccess)
                    {
                        displayMessage += "\nPlease ensure:\n";
                        displayMessage += "1. Backend is running (run_backend_dev.bat)\n";
                        displayMessage += "2. It's accessible at one of the test URLs\n";
                        displayMessage += "3. Check the Logs folder for detailed error information";
                    }
                }
                
                // Update display panel
                displayPanel = CommandUtilities.UpdatePanelMessage(
                    displayPanel,
                    canvas,
                    displayMessage,
                    "Backend Connection Test",
                    Context.CurrentCommand,
                    chatLocation);
            }
            finally
            {
                // The selection is restored and the end is logged here, so this runs even if the
                // backend client or a panel call throws.
                RestoreSelection(doc);
                LogCommandEnd("completed");
            }
        }
    }
}
