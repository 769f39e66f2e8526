/*
 * Adds the current session's ID as a SESSION_ID SOAP header to every outgoing request of the
 * client it is attached to.
 */
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using System.ServiceModel;
using HeaderSecurityProxy.com.quadaro.platform.security.client;

namespace com.quadaro.services.security.client
{
    public class SessionInspector: IClientMessageInspector
    {
        private SecuritySession m_Session = null;
        public SecuritySession Session
        {
            get { return m_Session; }
            set { m_Session = value; }
        }
        
        #region IClientMessageInspector Members

        public void AfterReceiveReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
        {
        }

        /// <summary>
        /// The ID is read from Session at send time, so an in-place update by resetSecuritySession
        /// changes the next request's header; returning null passes no correlation state to
        /// AfterReceiveReply, which does nothing.
        /// </summary>
        public object BeforeSendRequest(ref System.ServiceModel.Channels.Message request, System.ServiceModel.IClientChannel channel)
        {
            MessageHeader header = MessageHeader.CreateHeader("SESSION_ID"
                                                            , "http://www.quadaro.com/Security/Headers/DataContracts/2009/03"
                                                            , Session.SecuritySession_ID);
            request.Headers.Add(header);
            
            return null;
        }
        #endregion
    }
}
