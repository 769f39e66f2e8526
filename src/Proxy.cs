/*
 * Keeps one security session per numeric id for service clients of type T and attaches it to their
 * outgoing messages. getSecuritySession returns the cached session or, under a lock, builds one.
 * To build one, getNewSecuritySession checks an encrypted credential file with the service,
 * fetches and saves a new credential when that check fails, then logs in. resetSecuritySession
 * logs off and refreshes the same cached object in place, so clients configured earlier pick up
 * the new ID. Configure adds an endpoint behavior whose inspector writes the session ID into each
 * request header.
 */
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Description;
using HeaderSecurityProxy.com.quadaro.platform.security.client;
using System.Security;
using System;
using System.Text;
using com.quadaro.commons;

namespace com.quadaro.services.security.client
{
    /// <summary>
    /// Static fields of a generic class exist once per closed type, so each T has its own session
    /// table and lock; LoginLock holds the one lock they all share.
    /// </summary>
    public static class Proxy<T> where T : class
    {
        /// <summary>
        /// Maps an id to the session object handed out to callers; once created, an entry is
        /// updated in place rather than replaced.
        /// </summary>
        private static IDictionary<int, SecuritySession> sessions = new ConcurrentDictionary<int, SecuritySession>();
        private static object lck = new Object();

        /// <summary>
        /// Reverses writeCredential: the file's bytes are read as UTF-8 text, decrypted, and the
        /// result deserialized into a fresh Credential; the as cast yields null if the object is
        /// not a Credential.
        /// </summary>
        private static Credential readCredential(string credentialPath)
        {
            byte[] currentData = File.ReadAllBytes(credentialPath);
            string data = Encoding.UTF8.GetString(currentData);
            data = EncryptionHelper.Decrypt(data);

            object current = new Credential();
            ReflectionHelper.DeserializeObject(ref current, data);
            return current as Credential;
        }
        private static void writeCredential(Credential currentCredential, string credentialPath)
        {
            string data = ReflectionHelper.SerializeObject(currentCredential);
            data = EncryptionHelper.Encrypt(data);
            byte[] arrayData = Encoding.UTF8.GetBytes(data);

            File.WriteAllBytes(credentialPath, arrayData);
        }
        
        /// <summary>
        /// Returns the stored credential only if the file exists and reads, has a user name and a
        /// non-empty password, and passes checkCredential on the service; otherwise it returns
        /// null, telling the caller to request a new one.
        /// </summary>
        private static Credential verifyCredential(int fdcnid, string credentialPath)
        {
            Credential credential = null;
            if (File.Exists(credentialPath))
            {
                Credential core_credential = null;

                try
                {
                    core_credential = readCredential(credentialPath);
                }
                catch (Exception ex)
                {
                    // A missing-key, decryption or parse failure is only logged, leaving
                    // core_credential null so the credential is treated as absent.
                    Log4NetHelper.LogInstance.Info(ex.Message);
                }

                if (core_credential != null
                    && !string.IsNullOrEmpty(core_credential.Username)
                    && core_credential.Password != null
                    && core_credential.Password.Length > 0)
                {
                    using (SecurityServiceClient client = new SecurityServiceClient())
                    {
                        try
                        {
                            client.checkCredential(core_credential);
                            credential = core_credential;
                        }
                        catch (SecurityException e)
                        {
                            // A SecurityException from the check is logged and rethrown, aborting
                            // the login; other exceptions, such as the invalid-credential fault
                            // handled in getNewSecuritySession, pass through here unlogged.
                            Log4NetHelper.LogInstance.Info(e.Message);
                            throw;
                        }
                    }
                }
            }

            return credential;
        }
        /// <summary>
        /// Asks the service for a credential tied to this id, the machine UUID and the current user
        /// name, and saves it to credentialPath so later logins can reuse it.
        /// </summary>
        private static Credential getNewCredential(int FDCNID, string credentialPath)
        {
            Credential result = null;

            using (SecurityServiceClient client = new SecurityServiceClient())
            {
                try
                {
                    result = client.getCredential(FDCNID
                                                    , EncryptionHelper.getCurrentMachineUUID()
                                                    , EncryptionHelper.getCurrentUserName()
                                                    , EncryptionHelper.getCurrentUserName());
                    // A null reply throws NullReferenceException, which the SecurityException
                    // handler does not catch, so it reaches the caller; a SecurityException is
                    // only logged and null is returned.
                    if (result != null)
                        writeCredential(result, credentialPath);
                    else
                        throw new NullReferenceException("Credential not available");
                }
                catch (SecurityException sex)
                {
                    Log4NetHelper.LogInstance.Info(sex.Message);
                }
            }
            return result;
        }
        private static SecuritySession getNewSession(Credential credential)
        {
            using (SecurityServiceClient client = new SecurityServiceClient())
            {
                try
                {
                    return client.Login(credential);
                }
                catch (Exception ex)
                {
                    Log4NetHelper.LogInstance.Fatal(ex.Message, ex);
                    throw;
                }
            }
        }
        /// <summary>
        /// On success the session's ID becomes Guid.Empty, the marker getSecuritySession treats as
        /// needing a new session; on failure the ID is left unchanged and the error is rethrown.
        /// </summary>
        private static void Logoff(SecuritySession session)
        {
            using (SecurityServiceClient client = new SecurityServiceClient())
            {
                try
                {
                    client.Logoff(session);
                    session.SecuritySession_ID = Guid.Empty;
                }
                catch (Exception ex)
                {
                    Log4NetHelper.LogInstance.Fatal(ex.Message, ex);
                    throw;
                }
            }
        }
        /// <summary>
        /// For an existing entry only the new SecuritySession_ID is copied in, so the object
        /// already given to callers, and to any SessionInspector built from it, sends the new ID
        /// without reconfiguring the client. Callers hold lck.
        /// </summary>
        private static SecuritySession _getSecuritySession(int fdcnid)
        {
            SecuritySession tempSession = getNewSecuritySession(fdcnid);
            
            if (sessions.ContainsKey(fdcnid))
                sessions[fdcnid].SecuritySession_ID = tempSession.SecuritySession_ID;
            else
                sessions.Add(fdcnid, tempSession);

            return tempSession;
        }
        
        /// <summary>
        /// this method will create a new session if fdcnid is not found or session has been tempered with
        /// </summary>
        /// <param name="fdcnid"></param>
        /// <returns></returns>
        public static SecuritySession getSecuritySession(int fdcnid)
        {
            // read before write to improve performance
            if (!sessions.ContainsKey(fdcnid) || sessions[fdcnid].SecuritySession_ID.Equals(Guid.Empty))
            {
                // this is double check 
                lock (lck)
                {
                    // Checking again inside the lock stops two threads that both saw a missing or
                    // emptied session from each logging in.
                    if (!sessions.ContainsKey(fdcnid) || sessions[fdcnid].SecuritySession_ID.Equals(Guid.Empty))
                        _getSecuritySession(fdcnid);
                }
            }
            
            // An entry exists by now, because a failed login throws out of _getSecuritySession
            // before anything is stored.
            return sessions[fdcnid];
        }
        
       
        /// <summary>
        /// this disregards the current session and tries to log off with the server if current session is valid
        /// this is a non blocking method because it will recreate a new session irrespective of log off is successful or not
        /// the updated session will be available in future calls to getSecuritySession(int fdcnid)
        /// </summary>
        /// <param name="fdcnid"></param>
        /// <returns></returns>
        public static SecuritySession resetSecuritySession(int fdcnid)
        {
            // Stays null, and no logoff or login happens, when no session was ever created for
            // fdcnid.
            SecuritySession session = null;
            
            // read before write to improve performance
            if (sessions.ContainsKey(fdcnid))
            {
                lock (lck)
                {
                    if (sessions.ContainsKey(fdcnid))
                    {
                        session = sessions[fdcnid];

                        try
                        {
                            // Logoff errors are swallowed so a new session is created whatever the
                            // server answered.
                            Logoff(session);
                        }
                        catch (Exception)
                        {
                        }

                        // session is the stored entry itself, so this call already writes the new
                        // ID into it and into every client configured with it.
                        SecuritySession tempSession = _getSecuritySession(fdcnid);
                        session.SecuritySession_ID = tempSession.SecuritySession_ID;
                    }	
                }
                
                if (session == null)
                    session = getSecuritySession(fdcnid);
            }
            return session;
        }
        
        /// <summary>
        /// Builds a session from scratch. The file name comes from the id (fdcnid 42 gives
        /// SEC42.trad), which PathHelper turns into a path. The code then uses a verified stored
        /// credential or a newly fetched one, and logs in.
        /// </summary>
        private static SecuritySession getNewSecuritySession(int fdcnid)
        {
            // Callers already hold their T's lck. This lock is shared by every T, so two Ts don't
            // log in one account and write its credential file at once.
            lock (LoginLock.lck) // lock to prevent multiple login attempts from same machine
            {
                string credentialFile = string.Format("SEC{0}.trad", fdcnid);
                string credentialPath = PathHelper.LocateClientPath(credentialFile);

                Credential credential = null;

                try
                {
                    credential = verifyCredential(fdcnid, credentialPath);
                }
                catch (FaultException<InvalidCredential> fex)
                {
                    // An invalid-credential fault is logged at debug level and leaves credential
                    // null, so a fresh credential is requested below; any other exception
                    // propagates.
                    Log4NetHelper.LogInstance.Debug(fex.Detail.Message, fex);
                }
                catch (Exception)
                {
                    throw;
                }
                
                // If getNewCredential also returns null, Login is still called with a null
                // credential.
                if(credential == null)
                    credential = getNewCredential(fdcnid, credentialPath);

                SecuritySession session = getNewSession(credential);

                // getNewSession rethrows login errors, and a null result is turned into an
                // exception here, so a null session is never cached.
                if (session != null)
                    return session;
                else
                    throw new Exception("No Session Created");
            }
        }

        /// <summary>
        /// The behavior holds a reference to the session, not a copy, so later in-place ID updates
        /// reach this client; behaviors take effect when the channel opens, so call this before the
        /// client is first used.
        /// </summary>
        public static void Configure(ClientBase<T> client, SecuritySession session)
        {
            if (session != null)
            {
                SessionEndpointBehavior behavior = new SessionEndpointBehavior();
                behavior.Session = session;

                client.Endpoint.Behaviors.Add(behavior);
            }
            else
                throw new Exception("No Session Created");
        }
    }

    static class LoginLock
    {
        internal static object lck = new Object();
    }

    /// <summary>
    /// Hands its session to a new SessionInspector for each client runtime it is applied to; the
    /// other endpoint hooks do nothing.
    /// </summary>
    class SessionEndpointBehavior : IEndpointBehavior
    {
        #region IEndpointBehavior Members

        private SecuritySession m_Session = null;
        public SecuritySession Session
        {
            get { return m_Session; }
            set { m_Session = value; }
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            SessionInspector inspector = new SessionInspector();
            inspector.Session = Session;

            clientRuntime.MessageInspectors.Add(inspector);
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        #endregion
    }
}
