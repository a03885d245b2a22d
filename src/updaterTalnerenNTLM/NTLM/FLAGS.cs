using System;

namespace updaterTalnerenNTLM.NTLM
{
    /// <summary>
    /// NTLM negotiate flags, as sent on the wire.
    /// </summary>
    [Flags]
    enum FLAGS : uint
    {
        NEGOTIATE_UNICODE = 0x00000001,
        NEGOTIATE_OEM = 0x00000002,
        REQUEST_TARGET = 0x00000004,
        NEGOTIATE_NTLM = 0x00000200,
        NEGOTIATE_ALWAYS_SIGN = 0x00008000
    }
}
