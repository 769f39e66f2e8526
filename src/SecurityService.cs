/*
 * Declares the WCF contract of the security service and a ClientBase proxy whose methods each pass
 * the call unchanged to its Channel. A caller gets a credential with getCredential, trades it for
 * a session with Login and ends that session with Logoff. The three data-contract classes are what
 * travels between them.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace HeaderSecurityProxy.com.quadaro.platform.security.client
{
    /// <summary>
    /// Client side of the security service, as a service reference holds it. A caller's config
    /// file names the contract as SecurityService.ISecurityService.
    /// </summary>
    [ServiceContract(ConfigurationName = "SecurityService.ISecurityService")]
    public interface ISecurityService
    {
        /// <summary>
        /// Declaring the fault lets the service reject a credential as
        /// FaultException&lt;InvalidCredential&gt;, which the caller can catch and read the Message
        /// of.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(InvalidCredential))]
        void checkCredential(Credential credential);

        [OperationContract]
        Credential getCredential(int FDCNID, string machineUUID, string userName, string createdBy);

        [OperationContract]
        SecuritySession Login(Credential credential);

        [OperationContract]
        void Logoff(SecuritySession session);
    }

    /// <summary>
    /// Having no constructor of its own, it is built by ClientBase's parameterless constructor.
    /// That constructor takes binding and address from the config endpoint whose contract is
    /// SecurityService.ISecurityService.
    /// </summary>
    public class SecurityServiceClient : ClientBase<ISecurityService>, ISecurityService
    {
        public void checkCredential(Credential credential)
        {
            Channel.checkCredential(credential);
        }

        public Credential getCredential(int FDCNID, string machineUUID, string userName, string createdBy)
        {
            return Channel.getCredential(FDCNID, machineUUID, userName, createdBy);
        }

        public SecuritySession Login(Credential credential)
        {
            return Channel.Login(credential);
        }

        public void Logoff(SecuritySession session)
        {
            Channel.Logoff(session);
        }
    }

    [DataContract]
    public class Credential
    {
        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public byte[] Password { get; set; }
    }

    [DataContract]
    public class SecuritySession
    {
        [DataMember]
        public Guid SecuritySession_ID { get; set; }
    }

    [DataContract]
    public class InvalidCredential
    {
        [DataMember]
        public string Message { get; set; }
    }
}
