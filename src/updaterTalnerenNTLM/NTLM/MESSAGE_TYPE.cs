namespace updaterTalnerenNTLM.NTLM
{
    /// <summary>
    /// NTLM message types, byte-reversed: Utils.ReverseBytes turns them into the little-endian
    /// 1, 2 and 3 of the wire format.
    /// </summary>
    enum MESSAGE_TYPE : uint
    {
        TYPE_1 = 0x01000000,
        TYPE_2 = 0x02000000,
        TYPE_3 = 0x03000000
    }
}
