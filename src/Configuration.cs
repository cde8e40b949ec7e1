/*
 * Holds SIP account credentials, proxy and STUN addresses, and speaker and microphone gain levels.
 * Clone builds a separate Configuration, so reassigning a field on the copy leaves the original
 * unchanged.
 */
using System;

namespace PELDEBEX.Library.SIP
{
    public class Configuration : ICloneable
    {
        public string UserAccount;
        public string Password;
        public string SIPProxy;
        public string STUNDomain;

        public float SpeakerGainLevel;
        public float MicGainLevel;

        public Configuration()
        {
        }

        public object Clone()
        {
            // All six fields are copied, so a new field must also be added here.
            return new Configuration
            {
                UserAccount = this.UserAccount,
                Password = this.Password,
                SIPProxy = this.SIPProxy,
                STUNDomain = this.STUNDomain,
                SpeakerGainLevel = this.SpeakerGainLevel,
                MicGainLevel = this.MicGainLevel
            };
        }
    }
}
