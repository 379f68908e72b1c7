/*
 * Unit tests for the round trip between the clear and encrypted forms held by UserCredentials2.
 * With the last constructor argument false the inputs are plain text and the User, Password and
 * Domain properties hand back encrypted strings. With true, those encrypted strings are taken back
 * in and decrypted. The tests also check that a domain prefix in the user name is split off with
 * either slash, that setters re-encrypt, and that blank credentials lead to no logon.
 */
using System.Security.Cryptography;
using Xunit;

namespace IxmeZo.Mseries.Security.Tests
{
    public class CredentialsTests
    {
        [Fact]
        public void PlainCredentialsAreKeptEncrypted()
        {
            // The prefix in the user name decides the domain, so the third argument is not used
            // here and ClearDomain comes from the prefix.
            using (var creds = new UserCredentials2(@"WORKGROUP\alice", "s3cret", "ignored", false))
            {
                Assert.Equal("alice", creds.Name);
                Assert.Equal("s3cret", creds.ClearPassword);
                Assert.Equal("WORKGROUP", creds.ClearDomain);
                Assert.NotEqual("alice", creds.User);
                Assert.NotEqual("s3cret", creds.Password);
                Assert.NotEqual("WORKGROUP", creds.Domain);
            }

            using (var creds = new UserCredentials2("WORKGROUP/bob", "pw", null, false))
            {
                Assert.Equal("bob", creds.Name);
                Assert.Equal("WORKGROUP", creds.ClearDomain);
            }
        }

        [Fact]
        public void EncryptedCredentialsAreDecrypted()
        {
            string encUser, encSplitUser, encPassword, encDomain;
            using (var source = new UserCredentials2("carol", "pw", "CORP", false))
            {
                encUser = source.User;
                encPassword = source.Password;
                encDomain = source.Domain;
                // Setting User encrypts the whole domain-qualified string, which a later instance
                // decrypts and then splits into name and domain.
                source.User = @"HOME\dan";
                encSplitUser = source.User;
            }

            using (var creds = new UserCredentials2(encUser, encPassword, encDomain, true))
            {
                Assert.Equal("carol", creds.Name);
                Assert.Equal("pw", creds.ClearPassword);
                Assert.Equal("CORP", creds.ClearDomain);
                Assert.Equal(encUser, creds.User);
            }

            using (var creds = new UserCredentials2(encSplitUser, encPassword, encDomain, true))
            {
                Assert.Equal("dan", creds.Name);
                Assert.Equal("HOME", creds.ClearDomain);
            }

            // Cutting four characters off the encrypted password leaves text that cannot be
            // decrypted, so the constructor itself throws CryptographicException.
            Assert.Throws<CryptographicException>(() => new UserCredentials2(encUser, encPassword.Substring(4), encDomain, true));
        }

        [Fact]
        public void SettersReEncrypt()
        {
            using (var creds = new UserCredentials2("dave", "old", "HOME", false))
            {
                string oldPassword = creds.Password;
                creds.Password = "new";
                creds.User = "erin";
                creds.Domain = "WORK";

                Assert.NotEqual(oldPassword, creds.Password);
                // Feeding the new encrypted values into a fresh instance with true shows that each
                // setter stored an encrypted form of its new value.
                using (var copy = new UserCredentials2(creds.User, creds.Password, creds.Domain, true))
                {
                    Assert.Equal("erin", copy.Name);
                    Assert.Equal("new", copy.ClearPassword);
                    Assert.Equal("WORK", copy.ClearDomain);
                }
            }
        }

        [Fact]
        public void BlankCredentialsMeanNoSecurity()
        {
            // Blank user and password mean no logon is tried at all: there is no impersonator to
            // dispose and no token.
            using (var creds = new UserCredentials2("", "", "", false))
            {
                Assert.Equal("<default>", creds.Name);
                Assert.Null(creds.Authenticate());
                Assert.Equal(0, creds.GetUserToken());
            }
        }
    }
}
