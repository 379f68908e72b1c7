using System;
using System.ComponentModel;
using System.Text;
using System.Security.Principal;
using System.Security;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Cryptography;

namespace IxmeZo.Mseries.Security
{
    /// <summary>
    /// This class provides a method for impersonating users.
    /// It is responsible for ensuring that Windows resources can
    /// only be accessed by users with appropriate permissions.
    /// </summary>
    public class Impersonator2 : IDisposable
    {
        private WindowsImpersonationContext _impersonationContext;
        private WindowsIdentity _identity;

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool RevertToSelf();

        /// <summary>
        /// Passing IntPtr.Zero skips both RevertToSelf and impersonation, so the context stays null
        /// and Dispose does nothing.
        /// </summary>
        public Impersonator2(IntPtr idToken)
        {
            if (idToken != IntPtr.Zero)
            {
                // First, we need to revert to the system account (only the system account has
                // the privileges required to impersonate). 
                if (!RevertToSelf())
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // RevertToSelf has already run at this point, so if this block fails the thread is
                // left on the process identity and is not put back on any earlier impersonation.
                try
                {
                    // Now impersonate the user.
                    _identity = new WindowsIdentity(idToken);
                    _impersonationContext = _identity.Impersonate();
                }
                catch
                {
                    // Any failure from WindowsIdentity or Impersonate reaches the caller as
                    // ImpersonationException.
                    throw new ImpersonationException("Could not impersonate user");
                }
            }
        }

        #region IDisposable Implementation

        public void Dispose()
        {
            if (_impersonationContext != null)
            {
                // Undo runs before the identity is disposed. Because RevertToSelf ran first, Undo
                // returns the thread to the process identity. Nulling both fields makes a second
                // Dispose a no-op.
                _impersonationContext.Undo();
                _impersonationContext = null;
                _identity.Dispose();
                _identity = null;
            }
        }

        #endregion
    }

    /// <summary>
    /// This class contains username/password pairs, and functionality
    /// for managing and impersonating those credentials.
    /// </summary>
    /// <remarks>
    /// This object manages encryption for username information and passwords,
    /// allowing it to be instantiated with encrypted, plain, or blank credentials.
    /// </remarks>
    public class UserCredentials2 : IDisposable
    {
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_LOGON_SERVICE = 5;        
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const int SECURITY_IMPERSONATION = 2;

        private bool _encrypted;
        private bool _useSecurity = true;

        private RijndaelManaged _symmetricKey;

        private string _encryptedUser;
        private string _encryptedPassword;
        private string _encryptedDomain;

        private string _clearUser;
        private string _clearPassword;
        private string _clearDomain;

        /// <summary>
        /// Guards the tokens and the clear and encrypted fields. Setters call Encrypt and Decrypt
        /// while holding it, so the lock order is always this lock first and then the type lock.
        /// </summary>
        private object _credentialLock = new object(); // necessary for thread safety in some areas

        /// <summary>
        /// Keep track of whether or not the user has logged in.
        /// </summary>
        private IntPtr _logonToken = IntPtr.Zero;

        /// <summary>
        /// Keep track of whether or not the user has logged in and the resulting identity.
        /// </summary>
        private IntPtr _idToken = IntPtr.Zero;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int DuplicateToken(IntPtr hToken, int impersonationLevel, ref IntPtr hNewToken );

        [DllImport("Advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int LogonUser(string lpszUserName, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken );


        /// <summary>
        /// Create a UserCredentials object that will keep track of username/password/domain
        /// combos, and encrypt them, if necessary.
        /// </summary>
        /// <param name="user">the username of the login credentials to keep track of</param>
        /// <param name="password">the password of the login credentials to keep track of</param>
        /// <param name="domain">the domain of the login credentials to keep track of</param>
        /// <param name="encrypted">indicates whether or not the string parameters are encrypted</param>
        public UserCredentials2(string user, string password, string domain, bool encrypted)
        {
            _encrypted = encrypted;

            // All symmetric encryption classes such as RijndaelManaged, DESCryptoServiceProvider,
            // RC2CryptoServiceProvider and TripleDESCryptoServiceProvider derive from
            // SymmetricAlgorithm.
            // Therefore, the following use of RijndaelManaged may be used
            // for other types of encryption.
            _symmetricKey = new System.Security.Cryptography.RijndaelManaged();
            _symmetricKey.Mode = System.Security.Cryptography.CipherMode.CBC;

            // The IV must be 16 bytes to match Rijndael's default 128-bit block. This string is 16
            // ASCII characters.
            System.Byte[] IV = System.Text.Encoding.ASCII.GetBytes("initvector123456");
            byte[] key  =  {  0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }; // placeholder key

            // The key and IV are fixed, so equal plain text always gives equal cipher text, and
            // text encrypted by one instance decrypts in another.
            _encryptor = _symmetricKey.CreateEncryptor(key, IV);
            _decryptor = _symmetricKey.CreateDecryptor(key, IV);

            // User name is deconstructed and encrypted here because it could include a domain
            // name in the format of DOMAIN\user_name, which would be useful to us.
            Password = password;

            //This need only be done in the constructor
            string [] userParts = (encrypted ? Decrypt(user) : user).Split(new char[] {'/', '\\'} );
            if (userParts.Length == 2)
            {
                // The parts are decrypted plain text. In encrypted mode they are re-encrypted here
                // because the setters decrypt their input when _encrypted is set.
                User = encrypted ? Encrypt(userParts[1]) : userParts[1];
                Domain = encrypted ? Encrypt(userParts[0]) : userParts[0];
            }
            else
            {
                User = user;
                Domain = domain;
            }
        }

        /// <summary>
        /// Username
        /// </summary>
        public string User
        { 
            get
            {
                lock (_credentialLock)
                {
                    return _encryptedUser;
                }
            }

            set
            {
                lock (_credentialLock)
                {
                    // If we're giving this object a different set of credentials,
                    // then we need to close the Windows tokens.
                    Logoff();
                    // In the constructor, any time that user is set, then password will also have been
                    // set, so _clearUser will line up with _clearPassword in every combination possible.
                    if (_encrypted)
                    {
                        _encryptedUser = value;
                        _clearUser = Decrypt(value);
                    }
                    else
                    {
                        _encryptedUser = Encrypt(value);
                        _clearUser = value;
                    }
                    // Only an empty user or password turns security off. A null value is not equal
                    // to "", so it leaves security on.
                    _useSecurity = _clearUser != "" && _clearPassword != "";
                }
            }
        }

        public string Name
        {
            get
            {
                lock (_credentialLock)
                {
                    // An empty user is reported as "<default>". A null user is returned as null.
                    return _clearUser == "" ? "<default>" : _clearUser;
                }
            }
        }

        /// <summary>
        /// Returns the stored password in clear text.
        /// </summary>
        public string ClearPassword
        {
            get
            {
                lock (_credentialLock)
                {
                    return _clearPassword;
                }
            }
        }

        /// <summary>
        /// Returns the stored domain in clear text.
        /// </summary>
        public string ClearDomain
        {
            get
            {
                lock (_credentialLock)
                {
                    return _clearDomain;
                }
            }
        }

        /// <summary>
        /// Password
        /// </summary>
        public string Password
        {
            get
            {
                lock (_credentialLock)
                {
                    return _encryptedPassword;
                }
            }

            set
            {
                lock (_credentialLock)
                {
                    // If we're giving this object a different set of credentials,
                    // then we need to close the Windows tokens.
                    Logoff();
                    if (_encrypted)
                    {
                        _encryptedPassword = value;
                        _clearPassword = Decrypt(value);
                    }
                    else
                    {
                        _encryptedPassword = Encrypt(value);
                        _clearPassword = value;
                    }
                    _useSecurity = _clearUser != "" && _clearPassword != "";
                }
            }
        }

        /// <summary>
        /// Domain for the sign on.
        /// </summary>
        public string Domain
        {
            get
            {
                lock (_credentialLock)
                {
                    return _encryptedDomain;
                }
            }

            set
            {
                lock (_credentialLock)
                {
                    // If we're giving this object a different set of credentials,
                    // then we need to close the Windows tokens.
                    Logoff();

                    if(_encrypted)
                    {
                    _encryptedDomain = value;
                        _clearDomain = Decrypt(value);
                    }
                    else
                    {
                        // The domain does not affect _useSecurity, so an empty domain still allows
                        // a logon.
                        _encryptedDomain = Encrypt(value);
                        _clearDomain = value;
                    }
                }
            }
        }


        /// <summary>
        /// This method checks the username/password against the validating authority.
        /// </summary>
        /// <returns>An object that implements IDisposable, to contain the impersonation of the user.</returns>
        public Impersonator2 Authenticate()
        {
            // When security is off this returns null, so callers must allow for a null
            // Impersonator2.
            if (!_useSecurity)
                return null;

            lock (_credentialLock)
            {
                // And try logging in.
                Logon();
                // IntPtr.Zero makes Impersonator2 do nothing. This call therefore only checks the
                // credentials, and disposing the result undoes nothing.
                return new Impersonator2( IntPtr.Zero);
            }
        }

        /// <summary>
        /// Gets a Token ID to be saved for later Impersonation
        /// by another unit
        /// </summary>
        /// <returns>Reference (IntPtr) to the user being represented</returns>
        public int GetUserToken()
        {
            if (!_useSecurity)
                return 0;

            IntPtr userToken = IntPtr.Zero;

            // This token is not stored in _logonToken, so Logoff and Dispose never close it. The
            // caller owns the handle.
            int retVal = LogonUser(_clearUser, _clearDomain, _clearPassword, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, ref userToken );

            if(retVal == 0)
            {
                return 0;
            }

            // In a 64-bit process this explicit conversion throws OverflowException if the handle
            // value does not fit in an int.
            return (int)userToken;
        }

        /// <summary>
        /// This method checks the username/password against the validating authority.
        /// In this configuration the ID could have been obtained from another unit
        /// i.e. the sending unit has obtained the ID and is now forwarding for
        /// impersonation
        /// </summary>
        /// <returns>An object that implements IDisposable, to contain the impersonation of the user.</returns>
        public Impersonator2 Impersonate()
        {
            if (!_useSecurity)
                return null;

            lock (_credentialLock)
            {
                // And try logging in.
                Logon();
                // _idToken stays owned by this object. A later setter call or Dispose closes it
                // through Logoff.
                return new Impersonator2( _idToken);
            }
        }


        /// <summary>
        /// This method checks the username/password against the validating authority 
        /// then tests whether the user is in a given group. Usage could equally test
        /// a different Windows role.
        /// </summary>
        /// <param name="role"></param>
        /// <returns>An object that implements IDisposable, to contain the impersonation of the user.</returns>
        public Impersonator2 IsInRole(string role)
        {
            if (!_useSecurity)
                return null;

            Impersonator2 imp = null;
            lock (_credentialLock)
            {
                // login
                Logon();
                // The lock is released before the role check. Only token creation and
                // impersonation need it.
                imp = new Impersonator2(_idToken);
            }

            // check group - note IsInRole returns false if the group does not exist,
            // so we throw if false is returned, so caller knows what has happened.

            using (WindowsIdentity current = WindowsIdentity.GetCurrent())
            {
                // GetCurrent returns the impersonated thread identity here, so the role is checked
                // for the stored user, not for the process.
                WindowsPrincipal wp = new WindowsPrincipal(current);
                if( ! wp.IsInRole(role))
                {
                    // Disposing before the throw ends the impersonation, so a failed check never
                    // leaves the thread running as the user.
                    imp.Dispose();
                    throw new NotInRoleException("User is not in role " + role);
                }
            }

            return imp;
        }

           

        /// <summary>
        /// Log on to the underlying system to validate the credentials.
        /// </summary>
        /// 
        private void Logon()
        {
            // Each token is created only while its field is zero, so repeated calls reuse the
            // tokens until Logoff clears them.
            if (_logonToken == IntPtr.Zero)
            {
                // Call the external procedure
                // at the supplied credentials (or the defaults)
                // and receive the token as an int - note the supplied
                // token (_logonToken) is passed BY REF and will
                // return populated

                int logonResult = LogonUser(
                    _clearUser, 
                    _clearDomain, 
                    _clearPassword, 
                    LOGON32_LOGON_INTERACTIVE, 
                    LOGON32_PROVIDER_DEFAULT,
                    ref _logonToken );

                if (logonResult == 0)
                {
                    // Logoff can run before the error is read because CloseHandle is imported
                    // without SetLastError. GetLastWin32Error still returns the LogonUser error.
                    // Adding SetLastError to that import would replace the code read here.
                    Logoff();
                    throw new AuthenticationException(new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
            }

            // LogonUser returns a primary token. Duplicating it at level 2 gives the impersonation
            // token that Impersonator2 wraps.
            if (_idToken == IntPtr.Zero)
            {
                // We actually need to get a duplicate token to impersonate with
                int duplicateResult = DuplicateToken(
                    _logonToken,
                    SECURITY_IMPERSONATION,
                    ref _idToken);

                if (duplicateResult == 0)
                {
                    // Closes the logon token as well, so the next Logon starts from a fresh
                    // LogonUser call.
                    Logoff();
                    throw new ImpersonationException( new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
            }

        }

        /// <summary>
        /// Log off from the underlying system to remove the credentials.
        /// </summary>
        private void Logoff()
        {
            // The duplicate is closed before the token it came from. Zeroing each field lets
            // setters and Dispose call this any number of times.
            if (_idToken != IntPtr.Zero)
            {
                CloseHandle(_idToken);
                _idToken = IntPtr.Zero;
            }
            if (_logonToken != IntPtr.Zero)
            {
                CloseHandle(_logonToken);
                _logonToken = IntPtr.Zero;
            }
        }

        #region IDisposable Implementation

        public void Dispose()
        {
            lock (_credentialLock)
            {
                Logoff();
            }
        }

        #endregion


        private ICryptoTransform _encryptor;
        /// <summary>
        /// Uses Symmetric encryption to Encrypt the string passed in with a known key
        /// and initial value and then returns it as a string
        /// </summary>
        /// <param name="plainText">The plaintext to be encoded.</param>
        /// <returns>User credentials encrypted field as a Base64 string.</returns>
        private string Encrypt(string plainText)
        {
            // Ensure only one thread goes through the following code at once;
            // necessary since we're sharing encryptors among threads.
            lock (typeof(UserCredentials2))
            {
                // Any failure, including a null argument, returns "" rather than throwing.
                string cipherText = "";

                try
                {
                    byte[] plaintextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);

                    // Encrypt it
                    using (System.IO.MemoryStream msEncrypt = new System.IO.MemoryStream())
                    {
                        using (CryptoStream encStream = new CryptoStream(msEncrypt, _encryptor, CryptoStreamMode.Write ))
                        {
                            encStream.Write(plaintextBytes, 0, plaintextBytes.Length);
                            // FlushFinalBlock writes the padded last block. Without it ToArray
                            // would lack the final block. For example, 5 ASCII bytes become one
                            // 16-byte block, which is 24 Base64 characters.
                            encStream.FlushFinalBlock();
                            encStream.Close();
                        }// end of using
                        // MemoryStream.ToArray still works after the CryptoStream has closed the
                        // underlying stream.
                        cipherText = System.Convert.ToBase64String(msEncrypt.ToArray());

                        msEncrypt.Close();
                    } // end of using

                }
                catch
                {
                    cipherText = "";
                }

                return cipherText;
            }
        }

        /// <summary>
        /// Static, so every instance shares it and each constructor assigns it. Decrypt therefore
        /// locks on the type rather than on the instance.
        /// </summary>
        private static ICryptoTransform _decryptor;
        /// <summary>
        /// Uses Symmetric encryption to Decrypt the string passed in with a known key
        /// and initial value and then returns it as a string
        /// </summary>
        /// <param name="cipherText">Encrypted user credentials field stored as a Base64 string</param>
        /// <returns>A plaintext representation of the encrypted string.</returns>
        private string Decrypt(string cipherText)
        {
            // Ensure only one thread goes through the following code at once;
            // necessary since we're sharing decryptors among threads.
            lock (typeof(UserCredentials2))
            {
                // A null or empty cipher text yields "". Any other decryption failure propagates
                // to the caller.
                string plainText = "";

                try
                {
                    byte[] cipherBytes = System.Convert.FromBase64String(cipherText);
                    using (System.IO.MemoryStream msDecrypt = new System.IO.MemoryStream(cipherBytes))
                    {
                        using (CryptoStream decStream = new CryptoStream(msDecrypt, _decryptor, CryptoStreamMode.Read ))
                        {
                            // After padding is removed, the plain text is never longer than the
                            // cipher text, so a buffer of cipher length is enough.
                            byte[] result = new byte[cipherBytes.Length];
                            int decryptedCount = decStream.Read(result, 0, result.Length);
                            plainText = System.Text.Encoding.UTF8.GetString(result, 0, decryptedCount);
                            decStream.Close();
                        } // end of using
                        msDecrypt.Close();
                    } // end of using
                }
                catch when (String.IsNullOrEmpty(cipherText))
                {
                    // A blank value stays blank; corrupt cipher text throws to the caller.
                    plainText = "";
                }

                return plainText;
            }
        }
    }
}
