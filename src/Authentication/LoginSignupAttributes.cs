using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace GH_Plugin.InlineChat.Authentication
{
    /// <summary>
    /// Custom attributes for the LoginSignupComponent.
    /// </summary>
    public class LoginSignupAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// No behaviour is overridden yet; this only gives the component its own attributes type.
        /// </summary>
        public LoginSignupAttributes(GH_Component owner) : base(owner)
        {
        }
    }
}
