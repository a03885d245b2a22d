namespace updaterTalnerenNTLM.NTLM
{
    /// <summary>
    /// Describes a block of data in an NTLM message: its length, allocated size and offset from
    /// the start of the message, plus the data itself.
    /// </summary>
    struct SecurityBuffer
    {
        public short Length;
        public short AllocatedSpace;
        public int Offset;
        public byte[] Content;
    }
}
