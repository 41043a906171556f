/*
 * Test outcomes numbered 0 to 3: Passed, Failed, Error, Skipped.
 */
using GH_Plugin.InlineChat.ChatWindow;

namespace GH_Plugin.InlineChat.Testing
{
    public enum TestStatus { Passed, Failed, Error, Skipped }
}
