/*
 * Holds one queued message: a signature string and a data payload, plus its delivery state, the
 * time it was sent, a resend counter and an in-use flag. Signature and data are set only by a
 * constructor and are read-only afterwards. State, time, count and flag are set by the caller as
 * the message moves along. GetObjectData and the SerializationInfo constructor pair up on five
 * keys, which leave out InUse.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Runtime.Serialization;

namespace MelletraRequest
{
    [Serializable]
    public class MelletraQueueData
    {
        /// <summary>
        /// Values are numbered from zero in order, so InvalidState is 0, NotSent 1, and ResponseOk
        /// 5. A new instance stays at InvalidState until State is set.
        /// </summary>
        public enum StateEnum:int
        {
            InvalidState = 0,
            NotSent,
            WaitingResponse,
            Resend,
            ResponseNotOk,
            ResponseOk,
        }
        public MelletraQueueData()
        {

        }
        /// <summary>
        /// Only signature and data are set here, so TimeSent keeps the DateTime default and
        /// ResendCount stays zero.
        /// </summary>
        public MelletraQueueData(string _signature, string data)
        {
            m_Signature = _signature;
            m_Data = data;
        }

        /// <summary>
        /// Key names and types must match GetObjectData exactly, including the lowercase
        /// "resendCount", or GetValue throws. InUse is not read, so it comes back false.
        /// </summary>
        public MelletraQueueData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext ctxt)
        {
            m_Signature = (string)info.GetValue("Signature", typeof(string));
            m_Data = (string)info.GetValue("Data", typeof(string));
            m_State = (StateEnum)info.GetValue("State", typeof(StateEnum));
            m_TimeSent = (DateTime)info.GetValue("TimeSent", typeof(DateTime));
            m_resendCount = (uint)info.GetValue("resendCount", typeof(uint));
        }

        public StateEnum State
        {
            get
            {
                return m_State;
            }
            set
            {
                m_State = value;
            }
        }
        public DateTime TimeSent
        {
            get
            {
                return m_TimeSent;
            }
            set
            {
                m_TimeSent = value;
            }
        }        
        public uint ResendCount
        {
            get
            {
                return m_resendCount;
            }
            set
            {
                m_resendCount = value;
            }
        }

        /// <summary>
        /// This flag lives in memory only, and GetObjectData does not write it.
        /// </summary>
        public bool InUse
        {
            get
            {
                return m_inUse;
            }
            set
            {
                m_inUse = value;
            }
        }  

        public string Data
        {
            get
            {
                return m_Data;
            }
        }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public string Signature
        {
            get
            {
                return m_Signature;
            }
        }
        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext ctxt)
        {
            info.AddValue("Signature", m_Signature);
            info.AddValue("Data", m_Data);
            info.AddValue("State", m_State);
            info.AddValue("TimeSent", m_TimeSent);
            info.AddValue("resendCount", m_resendCount);
                       
        }      
        
        private DateTime m_TimeSent;
        private string m_Signature = "";
        private string m_Data = "";
        private StateEnum m_State = StateEnum.InvalidState;
        private uint m_resendCount = 0;
        private bool m_inUse = false;
    }  

}
