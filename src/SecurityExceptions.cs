using System;

namespace IxmeZo.Mseries.Security
{
    /// <summary>
    /// Thrown when the validating authority refuses the user's credentials.
    /// </summary>
    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Thrown when the process cannot act as the logged-on user.
    /// </summary>
    public class ImpersonationException : Exception
    {
        public ImpersonationException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Thrown when the user is not in the role that was asked for.
    /// </summary>
    public class NotInRoleException : Exception
    {
        public NotInRoleException(string message) : base(message)
        {
        }
    }
}
