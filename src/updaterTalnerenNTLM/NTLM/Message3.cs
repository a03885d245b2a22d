using System;
using System.IO;
using System.Text;

namespace updaterTalnerenNTLM.NTLM
{
    /// <summary>
    /// Type 3 NTLM message, the client's answer to the proxy's challenge. It carries the LM and
    /// NTLM (v1) responses and is laid out pre-V2: an empty session key, the flags at 0x3c and
    /// the data from 0x40 on.
    /// </summary>
    internal class Message3 : Message
    {
        public byte[] LMResponse;   //24 byte LM response to the challenge
        public byte[] NTLMResponse; //24 byte NTLM response to the challenge
        public byte[] Domain;
        public byte[] User;
        public byte[] Workstation;

        public Message3(Message2 message2, string userName, string userPass)
        {
            this.MsgType = MESSAGE_TYPE.TYPE_3;
            this.Flags = message2.Flags;

            // The LM hash takes the upper-cased password cut or padded to 14 OEM bytes.
            byte[] lmPassword = Encoding.ASCII.GetBytes(userPass.ToUpper());
            Array.Resize(ref lmPassword, 14);
            this.LMResponse = Hash.ComputeLMHash(Hash.ComputeLMHash(lmPassword), message2.Challenge);

            byte[] ntHash = Hash.ComputeNTLMHash(Encoding.Unicode.GetBytes(userPass));
            this.NTLMResponse = Hash.ComputeLMHash(ntHash, message2.Challenge);

            this.Domain = this.GetStringBytes(message2.Target);
            this.User = this.GetStringBytes(userName);
            this.Workstation = this.GetStringBytes(Environment.MachineName);
        }

        public string GetString()
        {
            // Data in the order of the table above, each with the offset of its descriptor.
            byte[][] contents = { Domain, User, Workstation, LMResponse, NTLMResponse };
            int[] descriptorOffsets = { 0x1c, 0x24, 0x2c, 0x0c, 0x14 };

            int dataOffset = 0x40;
            int size = dataOffset;
            foreach (byte[] content in contents)
                size += content.Length;
            byte[] msg = new byte[size];

            BinaryWriter bWriter = new BinaryWriter(new MemoryStream(msg));
            bWriter.WriteNTLMSignature(this.Signature);
            bWriter.WriteNTLMMessageType(this.MsgType);

            for (int index = 0; index < contents.Length; ++index)
            {
                SecurityBuffer buff = new SecurityBuffer
                {
                    Length = (short)contents[index].Length,
                    AllocatedSpace = (short)contents[index].Length,
                    Offset = dataOffset,
                    Content = contents[index]
                };
                bWriter.WriteNTLMSecurityBuffer(buff, descriptorOffsets[index]);
                bWriter.WriteNTLMSecurityBufferContent(buff);
                dataOffset += buff.Length;
            }

            // The session key descriptor at 0x34 stays zero.
            bWriter.WriteNTLMFlags(this.Flags, 0x3c);

            return Message.Encode(msg);
        }
    }
}
