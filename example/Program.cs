/*
 * Command-line example that takes a user name, which may carry a domain prefix, a password and an
 * optional role. It prints what the credentials parsed, including the encrypted user and the logon
 * token, then logs on, acts as the user and optionally checks the role. Each of Authenticate,
 * Impersonate and IsInRole returns a disposable whose effect ends with its using block. Any of the
 * three security exceptions ends the run with exit code 1.
 */
using System;
using System.Security.Principal;
using IxmeZo.Mseries.Security;

namespace IxmeZo.Mseries.Security.Example
{
    /// <summary>
    /// Example &lt;[domain\]user&gt; &lt;password&gt; [role]: logs the user on and acts as them.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Fewer than two arguments prints the usage line and exits with code 2; the role
            // argument is optional.
            if (args.Length < 2)
            {
                Console.WriteLine(@"usage: Example <[domain\]user> <password> [role]");
                return 2;
            }

            // False means both arguments are plain text, so any domain prefix in the user name is
            // split off into ClearDomain.
            using (var creds = new UserCredentials2(args[0], args[1], "", false))
            {
                Console.WriteLine("Name: " + creds.Name);
                Console.WriteLine("Domain: " + creds.ClearDomain);
                Console.WriteLine("Encrypted user: " + creds.User);
                Console.WriteLine("Token: " + creds.GetUserToken());
                try
                {
                    using (creds.Authenticate())
                    {
                        Console.WriteLine("Authenticated");
                    }
                    using (creds.Impersonate())
                    {
                        Console.WriteLine("Acting as: " + WindowsIdentity.GetCurrent().Name);
                    }
                    // This runs after the impersonation block has been disposed, so it shows the
                    // process's own identity again.
                    Console.WriteLine("Acting as after: " + WindowsIdentity.GetCurrent().Name);
                    // The role check only runs when a third argument is given; a user not in the
                    // role lands in the catch below.
                    if (args.Length > 2)
                    {
                        using (creds.IsInRole(args[2]))
                        {
                            Console.WriteLine("In role " + args[2]);
                        }
                    }
                }
                catch (Exception e) when (e is AuthenticationException || e is ImpersonationException || e is NotInRoleException)
                {
                    Console.WriteLine(e.Message);
                    return 1;
                }
            }
            return 0;
        }
    }
}
