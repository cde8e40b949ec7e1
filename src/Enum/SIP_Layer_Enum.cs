/*
 * Defines the enumerations the SIP layer uses for call states, media directions, callback kinds,
 * invite states and call media status. PJMEDIA_DIR and PJSIP_CallBack_Type carry explicit values;
 * the others number from zero in declaration order.
 */
using System;

namespace PELDEBEX.Library.SIP.Enum
{
    public enum CallState
    {
        Idle,
        Offering,
        Connected,
        Hold,
        Busy,
        Ringback,
        Disconnected,
        Conferenced,
        Dialing,
        Dialtone,
        HoldPendTransfer,
        HoldPendConf
    }

    public enum PJMEDIA_DIR
    {
        PJMEDIA_DIR_NONE = 0,
        PJMEDIA_DIR_ENCODING = 1,
        PJMEDIA_DIR_DECODING = 2,
        /// <summary>
        /// Value 3 is ENCODING (1) and DECODING (2) combined bitwise, 1 | 2 = 3.
        /// </summary>
        PJMEDIA_DIR_ENCODING_DECODING = 3,
    };

    /// <summary>
    /// Numbering starts at 1, so a zero value matches no member.
    /// </summary>
    public enum PJSIP_CallBack_Type
    {
        CallState = 1,
        MediaState = 2,
        Registration = 3
    }

    /// <summary>
    /// Members number implicitly, NULL = 0 through CONFERENCED = 7.
    /// </summary>
    public enum PJSIP_INV_STATE
    {
        PJSIP_INV_STATE_NULL,
        PJSIP_INV_STATE_CALLING,
        PJSIP_INV_STATE_INCOMING,
        PJSIP_INV_STATE_EARLY,
        PJSIP_INV_STATE_CONNECTING,
        PJSIP_INV_STATE_CONFIRMED,
        PJSIP_INV_STATE_DISCONNECTED,
        PJSIP_INV_STATE_CONFERENCED
    }

    public enum PJSUA_CALL_MEDIA_STATUS
    {
        PJSUA_CALL_MEDIA_NONE,
        PJSUA_CALL_MEDIA_ACTIVE,
        PJSUA_CALL_MEDIA_LOCAL_HOLD,
        PJSUA_CALL_MEDIA_REMOTE_HOLD
    }
}
