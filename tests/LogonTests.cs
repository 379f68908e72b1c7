/*
 * Integration tests that log on through UserCredentials2 and Impersonator2. They check the
 * effective identity by reading the current Windows identity's name before, during and after each
 * step. xUnit builds a new instance for every test, so the constructor points SECURITY_SHADOW at
 * the password file before each one. Authenticate only checks the password and leaves the identity
 * unchanged. Impersonate, IsInRole and an Impersonator2 built from a token switch the identity
 * until they are disposed.
 */
using System;
using System.IO;
using System.Security.Principal;
using Xunit;

namespace IxmeZo.Mseries.Security.Tests
{
    /// <summary>
    /// Logs on as "nobody" (password "secret" in the test data file shadow) through the
    /// stand-in in stubs/. Impersonation changes the whole process, so these stay in one class.
    /// </summary>
    public class LogonTests
    {
        private const int NobodyUid = 65534;

        public LogonTests()
        {
            UseShadow("shadow");
        }

        /// <summary>
        /// The variable is process-wide, and the file name is joined to the assembly's base
        /// directory, so the file is looked up next to the test binaries.
        /// </summary>
        private static void UseShadow(string name)
        {
            Environment.SetEnvironmentVariable("SECURITY_SHADOW",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name));
        }

        private static string CurrentName()
        {
            return WindowsIdentity.GetCurrent().Name;
        }

        [Fact]
        public void AuthenticateChecksThePassword()
        {
            string self = CurrentName();
            using (var creds = new UserCredentials2("nobody", "secret", "", false))
            using (Impersonator2 imp = creds.Authenticate())
            {
                Assert.NotNull(imp);
                Assert.Equal(self, CurrentName());
            }

            using (var creds = new UserCredentials2("nobody", "wrong", "", false))
            {
                // A wrong password is reported as an AuthenticationException carrying the logon
                // failure text, not as a null return.
                var e = Assert.Throws<AuthenticationException>(() => creds.Authenticate());
                Assert.Contains("Logon failure", e.Message);
            }
        }

        [Fact]
        public void GetUserTokenGivesTheUsersToken()
        {
            using (var creds = new UserCredentials2("nobody", "secret", "", false))
            {
                Assert.Equal(NobodyUid, creds.GetUserToken());
            }
            using (var creds = new UserCredentials2("nobody", "wrong", "", false))
            {
                // Unlike Authenticate, a failed logon here gives token 0 rather than an exception.
                Assert.Equal(0, creds.GetUserToken());
            }
        }

        [Fact]
        public void ImpersonateActsAsTheUserUntilDisposed()
        {
            string self = CurrentName();
            using (var creds = new UserCredentials2("nobody", "secret", "", false))
            {
                using (creds.Impersonate())
                {
                    Assert.Equal("nobody", CurrentName());
                }
                Assert.Equal(self, CurrentName());
            }
        }

        [Fact]
        public void ImpersonatorTakesATokenFromAnotherUnit()
        {
            string self = CurrentName();
            int token;
            using (var creds = new UserCredentials2("nobody", "secret", "", false))
            {
                // The token outlives the credentials that produced it: Impersonator2 is built from
                // the raw integer after creds has been disposed.
                token = creds.GetUserToken();
            }

            using (new Impersonator2(new IntPtr(token)))
            {
                Assert.Equal("nobody", CurrentName());
            }
            Assert.Equal(self, CurrentName());
        }

        [Fact]
        public void IsInRoleKeepsTheImpersonationOnlyForAMember()
        {
            string self = CurrentName();
            using (var creds = new UserCredentials2("nobody", "secret", "", false))
            {
                using (Impersonator2 imp = creds.IsInRole("nogroup"))
                {
                    Assert.NotNull(imp);
                    Assert.Equal("nobody", CurrentName());
                }

                // A role the user is not in throws, and the identity is already back to the
                // caller's afterwards, so the impersonation used for the check is undone on
                // failure.
                Assert.Throws<NotInRoleException>(() => creds.IsInRole("root"));
                Assert.Equal(self, CurrentName());
            }
        }

        [Fact]
        public void ALogonIsKeptUntilTheCredentialsChangeOrAreDisposed()
        {
            // This is not in a using block because the test disposes creds itself, to show that a
            // kept logon ends at Dispose.
            var creds = new UserCredentials2("nobody", "secret", "", false);
            creds.Authenticate();
            // Changing the password drops the earlier logon, so the next Authenticate checks again
            // and fails.
            creds.Password = "wrong";
            Assert.Throws<AuthenticationException>(() => creds.Authenticate());

            creds.Password = "secret";
            creds.Authenticate();
            // With the password file gone a fresh check cannot pass, so success on the next call
            // can only come from the logon kept since the previous Authenticate.
            UseShadow("no-such-file");
            creds.Authenticate(); // the logon made before stands
            creds.Dispose();
            // After Dispose the kept logon is gone and the variable still names the missing file,
            // so Authenticate has to check again and fails.
            Assert.Throws<AuthenticationException>(() => creds.Authenticate());
        }
    }
}
