/*
 * Supplies the output panel title from the configured plugin name through a lazily created
 * singleton that holds no state.
 */
using GH_Plugin.InlineChat.Utils;
using InlineChat.Logging;
using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.Configuration
{
    public class PanelConfiguration
    {
        private static PanelConfiguration _instance;
        private static readonly object _lock = new object();

        public static PanelConfiguration Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new PanelConfiguration();
                        }
                    }
                }
                return _instance;
            }
        }

        public string GetPanelName()
        {
            var pluginName = DevelopmentSettings.Instance.PluginName;
            // A blank or whitespace name falls back to the built-in default; for example, a
            // PluginName of "Foo" gives "Foo Output".
            if (string.IsNullOrWhiteSpace(pluginName)) pluginName = "Ant";
            return $"{pluginName} Output";
        }
    }
}
