using System;
using System.IO;
using System.ServiceModel;
using com.quadaro.commons;
using com.quadaro.services.security.client;
using HeaderSecurityProxy.com.quadaro.platform.security.client;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Returns the SESSION_ID header of the request it received.
    /// </summary>
    [ServiceContract]
    public interface IEcho
    {
        [OperationContract]
        Guid SessionId();
    }

    public class Echo : IEcho
    {
        public Guid SessionId()
        {
            return OperationContext.Current.IncomingMessageHeaders.GetHeader<Guid>("SESSION_ID", "http://www.quadaro.com/Security/Headers/DataContracts/2009/03");
        }
    }

    public class EchoClient : ClientBase<IEcho>
    {
        public EchoClient() : base(new BasicHttpBinding(), new EndpointAddress(Hosts.EchoAddress))
        {
        }

        public Guid SessionId()
        {
            return Channel.SessionId();
        }
    }

    /// <summary>
    /// The security service stand-in at the address of App.config, and the echo service.
    /// </summary>
    public sealed class Hosts : IDisposable
    {
        public const string EchoAddress = "http://localhost:8733/Echo";
        private ServiceHost security = new ServiceHost(new SecurityService.SecurityService());
        private ServiceHost echo = new ServiceHost(typeof(Echo));

        public Hosts()
        {
            security.AddServiceEndpoint(typeof(ISecurityService), new BasicHttpBinding(), "http://localhost:8732/SecurityService");
            echo.AddServiceEndpoint(typeof(IEcho), new BasicHttpBinding(), EchoAddress);
            security.Open();
            echo.Open();
        }

        public void Dispose()
        {
            security.Close();
            echo.Close();
        }
    }

    /// <summary>
    /// Proxy caches per account and per T, so each test has its own accounts.
    /// </summary>
    public class ProxyTests : IClassFixture<Hosts>
    {
        /// <summary>
        /// Account 101 maps to SEC101.trad in the base directory. File.Delete ignores a missing
        /// file, so a first run does not fail here.
        /// </summary>
        private static string noCredentialFile(int account)
        {
            string path = PathHelper.LocateClientPath("SEC" + account + ".trad");
            File.Delete(path);
            return path;
        }

        [Fact]
        public void GetSessionWritesEncryptedCredentialAndCachesSession()
        {
            string path = noCredentialFile(101);

            SecuritySession session = Proxy<ISecurityService>.getSecuritySession(101);
            Guid id = session.SecuritySession_ID;

            Assert.NotEqual(Guid.Empty, id);
            Assert.DoesNotContain("101@", File.ReadAllText(path));
            Assert.Same(session, Proxy<ISecurityService>.getSecuritySession(101));
            Assert.Equal(id, session.SecuritySession_ID);
        }

        [Fact]
        public void StoredCredentialIsReused()
        {
            string path = noCredentialFile(102);
            Proxy<ISecurityService>.getSecuritySession(102);
            byte[] stored = File.ReadAllBytes(path);

            // A different T starts with an empty cache and must read the file. Unchanged bytes
            // show that the stored credential was reused, not reissued.
            Assert.NotEqual(Guid.Empty, Proxy<IEcho>.getSecuritySession(102).SecuritySession_ID);
            Assert.Equal(stored, File.ReadAllBytes(path));
        }

        [Fact]
        public void RejectedOrUnreadableCredentialIsReplaced()
        {
            string path = noCredentialFile(103);
            Proxy<ISecurityService>.getSecuritySession(103);
            byte[] rejected = File.ReadAllBytes(path);
            using (SecurityServiceClient client = new SecurityServiceClient())
                client.getCredential(103, EncryptionHelper.getCurrentMachineUUID(), "other", "other");

            Assert.NotEqual(Guid.Empty, Proxy<IEcho>.getSecuritySession(103).SecuritySession_ID);
            Assert.NotEqual(rejected, File.ReadAllBytes(path));

            // These bytes cannot be decrypted, and Proxy<object> is one more T, so no cached
            // session can hide the unreadable file.
            byte[] unreadable = { 1, 2, 3 };
            File.WriteAllBytes(path, unreadable);
            Assert.NotEqual(Guid.Empty, Proxy<object>.getSecuritySession(103).SecuritySession_ID);
            Assert.NotEqual(unreadable, File.ReadAllBytes(path));
        }

        [Fact]
        public void ResetWritesNewIdIntoCachedSession()
        {
            noCredentialFile(104);
            SecuritySession session = Proxy<ISecurityService>.getSecuritySession(104);
            Guid first = session.SecuritySession_ID;

            Assert.Same(session, Proxy<ISecurityService>.resetSecuritySession(104));
            Assert.NotEqual(first, session.SecuritySession_ID);
            Assert.NotEqual(Guid.Empty, session.SecuritySession_ID);
            Assert.Null(Proxy<ISecurityService>.resetSecuritySession(105));
        }

        [Fact]
        public void ConfiguredClientCarriesCurrentSessionId()
        {
            noCredentialFile(106);
            SecuritySession session = Proxy<IEcho>.getSecuritySession(106);
            Guid first = session.SecuritySession_ID;

            using (EchoClient client = new EchoClient())
            {
                Proxy<IEcho>.Configure(client, session);
                Assert.Equal(first, client.SessionId());

                // The same client must send the new ID afterwards, so the header has to follow the
                // session object rather than a copy taken at Configure.
                Proxy<IEcho>.resetSecuritySession(106);
                Guid second = client.SessionId();
                Assert.NotEqual(first, second);
                Assert.Equal(session.SecuritySession_ID, second);
            }
            // Assert.Throws<Exception> passes only for exactly Exception, so a derived type such
            // as ArgumentNullException would fail this check.
            Assert.Throws<Exception>(() => Proxy<IEcho>.Configure(new EchoClient(), null));
        }
    }
}
