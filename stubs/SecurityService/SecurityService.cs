// Stand-in for the security server: hosts ISecurityService on a localhost address and keeps
// what it issued in memory, so a restart forgets every credential and session.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using HeaderSecurityProxy.com.quadaro.platform.security.client;

namespace SecurityService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class SecurityService : ISecurityService
    {
        private Dictionary<string, byte[]> credentials = new Dictionary<string, byte[]>();
        private HashSet<Guid> sessions = new HashSet<Guid>();

        public static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "http://localhost:8731/SecurityService";
            ServiceHost host = new ServiceHost(new SecurityService());
            host.AddServiceEndpoint(typeof(ISecurityService), new BasicHttpBinding(), address);
            host.Open();
            Console.WriteLine("Security service stand-in listening on {0}", address);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// One line a call, with the SESSION_ID header when the request carries one.
        /// </summary>
        private static void print(string call)
        {
            MessageHeaders headers = OperationContext.Current.IncomingMessageHeaders;
            int index = headers.FindHeader("SESSION_ID", "http://www.quadaro.com/Security/Headers/DataContracts/2009/03");
            Console.WriteLine(index < 0 ? call : call + " SESSION_ID=" + headers.GetHeader<Guid>(index));
        }

        private bool issued(Credential credential)
        {
            byte[] password;
            return credential != null && credential.Username != null
                && credentials.TryGetValue(credential.Username, out password)
                && credential.Password != null && password.SequenceEqual(credential.Password);
        }

        public void checkCredential(Credential credential)
        {
            bool valid = issued(credential);
            print("checkCredential " + (credential == null ? null : credential.Username) + (valid ? " accepted" : " rejected"));
            if (!valid)
                throw new FaultException<InvalidCredential>(new InvalidCredential { Message = "Credential not issued by this service" }, "Invalid credential");
        }

        /// <summary>
        /// Issues a new random password for the account on that machine, replacing the one before.
        /// </summary>
        public Credential getCredential(int FDCNID, string machineUUID, string userName, string createdBy)
        {
            Credential credential = new Credential { Username = FDCNID + "@" + machineUUID, Password = Guid.NewGuid().ToByteArray() };
            credentials[credential.Username] = credential.Password;
            print("getCredential " + credential.Username + " for " + userName);
            return credential;
        }

        public SecuritySession Login(Credential credential)
        {
            if (!issued(credential))
            {
                print("Login refused");
                throw new FaultException("Credential not issued by this service");
            }
            SecuritySession session = new SecuritySession { SecuritySession_ID = Guid.NewGuid() };
            sessions.Add(session.SecuritySession_ID);
            print("Login " + credential.Username + " session " + session.SecuritySession_ID);
            return session;
        }

        public void Logoff(SecuritySession session)
        {
            bool open = sessions.Remove(session.SecuritySession_ID);
            print("Logoff session " + session.SecuritySession_ID + (open ? "" : " (not open)"));
        }
    }
}
