/*
 * Holds a login's result, a user name and an error code, whose setters are internal to the
 * assembly.
 */
using Lumia.Sharing.Interface;

namespace Lumia.Sharing.StoryTeller
{
    /// <summary>
    /// Login information
    /// </summary>
    public class LoginInformation
    {
        public string LiveUserName { get; internal set; }
        public LoginErrorCode ErrorCode { get; internal set; }
    }
}
