/*
 * Reads an account number from the first argument, gets that account's session from
 * Proxy<ISecurityService> and prints whether a second request returns the same object. It then
 * stamps a SecurityServiceClient with the session and logs off through it. Last, it resets the
 * session and prints whether the first object now holds the reset ID.
 */
using System;
using com.quadaro.services.security.client;
using HeaderSecurityProxy.com.quadaro.platform.security.client;

namespace Example
{
    /// <summary>
    /// A caller's part: get a session for the account, stamp a client with it, reset it.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // With no argument, args[0] throws, and a non-numeric one makes int.Parse throw
            // FormatException.
            int account = int.Parse(args[0]);

            SecuritySession session = Proxy<ISecurityService>.getSecuritySession(account);
            Console.WriteLine("Session {0}", session.SecuritySession_ID);
            Console.WriteLine("Cached: same object on the next call: {0}", ReferenceEquals(session, Proxy<ISecurityService>.getSecuritySession(account)));

            using (SecurityServiceClient client = new SecurityServiceClient())
            {
                Proxy<ISecurityService>.Configure(client, session);
                client.Logoff(session);
                Console.WriteLine("Logoff called through the configured client");
            }

            SecuritySession reset = Proxy<ISecurityService>.resetSecuritySession(account);
            Console.WriteLine("Reset session {0}", reset.SecuritySession_ID);
            Console.WriteLine("First session object holds it: {0}", session.SecuritySession_ID == reset.SecuritySession_ID);
        }
    }
}
