using System;
using System.Security;
using System.IO;
using System.Text;
using updaterTalnerenNTLM.Cipher;

namespace updaterTalnerenNTLM.NTLM
{

    /// <summary>
    /// NTLM class pool
    /// </summary>
    #region Utils and Extensions
    static class BinaryReaderExtension
    {
        public static string ReadNTLMSignature(this BinaryReader bReader)
        {
            // Reads from absolute offsets, so the reader's position before the call does not
            // matter.
            bReader.BaseStream.Position = 0;
            return Encoding.ASCII.GetString(bReader.ReadBytes(8));
        }

        public static MESSAGE_TYPE ReadNTLMMessageType(this BinaryReader bReader)
        {
            bReader.BaseStream.Position = 8;
            // The type is byte-reversed on read, matching WriteNTLMMessageType, so enum values
            // stay consistent between the two.
            return (MESSAGE_TYPE)Utils.ReverseBytes(bReader.ReadUInt32());
        }

        public static FLAGS ReadNTLMFlags(this BinaryReader bReader, int offset)
        {
            bReader.BaseStream.Position = offset;
            return (FLAGS)bReader.ReadUInt32();
        }

        public static void ReadNTLMSecurityBuffer(this BinaryReader bReader, ref SecurityBuffer buff, int offset)
        {
            bReader.BaseStream.Position = offset;
            // Layout at the offset is a 16-bit length, 16-bit allocated size, then a 32-bit offset
            // into the message.
            buff.Length = bReader.ReadInt16();
            buff.AllocatedSpace = bReader.ReadInt16();
            buff.Offset = bReader.ReadInt32();
        }

        public static byte[] ReadNTLMSecurityBufferContent(this BinaryReader bReader, SecurityBuffer buff)
        {
            bReader.BaseStream.Position = buff.Offset;
            return bReader.ReadBytes(buff.Length);
        }
    }

    static class BinaryWriterExtension
    {
        public static void WriteNTLMSignature(this BinaryWriter bWriter, string signature)
        {
            bWriter.Seek(0, SeekOrigin.Begin);
            bWriter.Write(Encoding.ASCII.GetBytes(signature));
        }
        public static void WriteNTLMMessageType(this BinaryWriter bWriter, MESSAGE_TYPE msgType)
        {
            bWriter.Seek(8, SeekOrigin.Begin);
            bWriter.Write(Utils.ReverseBytes((uint)msgType));
        }
        public static void WriteNTLMFlags(this BinaryWriter bWriter, FLAGS flags, int offset)
        {
            bWriter.Seek(offset, SeekOrigin.Begin);
            bWriter.Write((uint)flags);
        }
        /// <summary>
        /// Writes major, minor and build of the running OS, followed by the value 15.
        /// </summary>
        public static void WriteNTLMOsVersion(this BinaryWriter bWriter, int offset)
        {
            bWriter.Seek(offset, SeekOrigin.Begin);
            bWriter.Write((byte)Environment.OSVersion.Version.Major);
            bWriter.Write((byte)Environment.OSVersion.Version.Minor);
            bWriter.Write((short)Environment.OSVersion.Version.Build);
            bWriter.Write(15);
        }

        public static void WriteNTLMSecurityBuffer(this BinaryWriter bWriter, SecurityBuffer buff, int offset)
        {
            bWriter.Seek(offset, SeekOrigin.Begin);
            bWriter.Write(buff.Length);
            bWriter.Write(buff.AllocatedSpace);
            bWriter.Write(buff.Offset);
        }

        public static void WriteNTLMSecurityBufferContent(this BinaryWriter bWriter, SecurityBuffer buff)
        {
            bWriter.Seek(buff.Offset, SeekOrigin.Begin);
            bWriter.Write(buff.Content, 0, buff.Length);
        }
    }

    public static class Hash
    {
        private static readonly byte[] LMMagicConstant = new byte[] { 0x4B, 0x47, 0x53, 0x21, 0x40, 0x23, 0x24, 0x25 };

        /// <summary>
        /// Number of 7-byte blocks needed, rounding up: 14 bytes give 2, 15 give 3.
        /// </summary>
        private static int GetBlockCount(byte[] str)
        {
            int len = str.Length / 7;
            return (str.Length % 7 != 0) ? ++len : len;
        }

        #region Compute NTLM Hash (NTOWFv1)
        public static byte[] ComputeNTLMHash(byte[] data)
        {
            //call MD4 Cipher
            return (new MD4()).ComputeHash(data);
        }
        #endregion

        #region Compute LM Hash (LMOWFv1)
        /// <summary>
        /// Pads the input with zeros to a multiple of 7 bytes and DES-encrypts the constant (or the
        /// given text) with each 7-byte block as key, giving 8 output bytes per block.
        /// </summary>
        public static byte[] ComputeLMHash(byte[] data, byte[] encryptionString = null)
        {
            int blockCount = GetBlockCount(data);

            Array.Resize(ref data, blockCount * 7);

            byte[] result = new byte[blockCount * 8];

            for (int index = 0; index < blockCount; ++index)
            {
                byte[] value = new byte[7];
                Array.Copy(data, index * 7, value, 0, 7);

                byte[] key = DES.Create64BitKeyFrom56Bits(value, true);

                Array.Copy(
                    DES.Encrypt(encryptionString ?? LMMagicConstant, key),
                    0,
                    result,
                    index * 8,
                    8);
            }

            return result;
        }
        #endregion
    }
    #endregion

    #region Messages
    internal class Message
    {
        public string Signature = "NTLMSSP\0";
        public FLAGS Flags;
        public MESSAGE_TYPE MsgType;

        public static string Encode(byte[] toEncode)
        {
            return Convert.ToBase64String(toEncode);
        }

        public bool HasFlags(FLAGS flag)
        {
            // check whether the target flags contain flag
            return (Flags & flag) == flag;
        }

        /// <summary>
        /// Unicode is checked before OEM, so when both flags are set Unicode is used.
        /// </summary>
        public byte[] GetStringBytes(string str)
        {
            if (this.HasFlags(FLAGS.NEGOTIATE_UNICODE))
                return Encoding.Unicode.GetBytes(str);
            else if (this.HasFlags(FLAGS.NEGOTIATE_OEM))
                return Encoding.ASCII.GetBytes(str);
            else
                throw new InvalidDataException("NTLM_FLAGS: Encoding not set");
        }

        public string GetEncodedString(byte[] bytes)
        {
            if (this.HasFlags(FLAGS.NEGOTIATE_UNICODE))
                return Encoding.Unicode.GetString(bytes);
            else if (this.HasFlags(FLAGS.NEGOTIATE_OEM))
                return Encoding.ASCII.GetString(bytes);
            else
                throw new InvalidDataException("NTLM_FLAGS: Encoding not set");
        }
    }

    ///--------------------------------------------------------------------------------------------
    ///NTLM Message Spec:
    ///
    ///  +------+----------------------------------------+
    ///  |Offset|           Description                  |
    ///  +------+----------------------------------------+
    ///  |  0   |             NTLMSSP Signature          |
    ///  +------+----------------------------------------+
    ///  |  8   |             NTLM Message Type          |
    ///  +------+----------------------------------------+
    ///  |  c   |          Optional Data, depending      |
    ///  |  .   |             on the message type        |
    ///  +------+----------------------------------------+
    ///
    /// 
    /// NTLM Message 1 Spec:
    /// 
    ///  +------+---------------------------------------------------------+
    ///  |Offset|                Description                              |
    ///  +------+---------------------------------------------------------+
    ///  |  0   |                NTLMSSP Signature                        |
    ///  +------+---------------------------------------------------------+
    ///  |  8   |                NTLM Message Type (TYPE 1)               |
    ///  +------+---------------------------------------------------------+
    ///  |  c   |                NTLM Flags                               |
    ///  +------+---------------------------------------------------------+
    ///  |  10  |                NTLM DOMAIN Name Security Buffer         |   --+--- pre-V2
    ///  +------+---------------------------------------------------------+   --+
    ///  |  18  |                NTLM Workstation Name Security           |   --+
    ///  +------+---------------------------------------------------------+   --+
    ///  |  20  |                OS Version                               |   --+ V2-only field
    ///  +------+---------------------------------------------------------+   --+
    ///  
    ///  
    ///  
    ///NTLM Message 2 Spec:
    ///  
    ///  +------+---------------------------------------------------------+
    ///  |Offset|                Description                              |
    ///  +------+---------------------------------------------------------+
    ///  |  0   |                NTLMSSP Signature                        |
    ///  +------+---------------------------------------------------------+
    ///  |  8   |                NTLM Message Type (TYPE 2)               |
    ///  +------+---------------------------------------------------------+
    ///  |  c   |                Target DOMAIN Security Buffer            |
    ///  +------+---------------------------------------------------------+
    ///  |  14  |                NTLM Flags                               |
    ///  +------+---------------------------------------------------------+
    ///  |  18  |                NTLM 8byte Challenge                     |
    ///  +------+---------------------------------------------------------+
    ///  |  20  |                NTLM Context                             |
    ///  +------+---------------------------------------------------------+
    ///  |  28  |                Target information Security Buffer       |
    ///  +------+---------------------------------------------------------+
    ///  |  30  |                OS Version                               |
    ///  +------+---------------------------------------------------------+
    ///  |  38  |                Target Name Data                         |
    ///  +------+---------------------------------------------------------+
    ///  |  ??  |                Target Info Data                         |
    ///  +------+---------------------------------------------------------+
    ///  
    ///  
    ///NTLM Message 3 Spec:
    ///  
    ///  +------+---------------------------------------------------------+
    ///  |Offset|                Description                              |
    ///  +------+---------------------------------------------------------+
    ///  |  0   |                NTLMSSP Signature                        |
    ///  +------+---------------------------------------------------------+
    ///  |  8   |                NTLM Message Type (TYPE 3)               |
    ///  +------+---------------------------------------------------------+
    ///  |  c   |                Lan Manager Security Buffer              |  --+--- pre-V2
    ///  +------+---------------------------------------------------------+  --+
    ///  |  14  |                NTLM Security Buffer                     |  --+
    ///  +------+---------------------------------------------------------+  --+
    ///  |  1c  |                Target DOMAIN Name Security Buffer       |  --+
    ///  +------+---------------------------------------------------------+  --+
    ///  |  24  |                Workstation Name Security Buffer         |  --+
    ///  +------+---------------------------------------------------------+  --+
    ///  |  2c  |                Session Key Security Buffer              |  --+--- V2-only from here
    ///  +------+---------------------------------------------------------+  --+  
    ///  |  34  |                NTLM Flags                               |  --+
    ///  +------+---------------------------------------------------------+  --+
    ///  |  3c  |                OS Version                               |  --+
    ///  +------+---------------------------------------------------------+  --+
    ///  |  44  |                MIC                                      |  --+
    ///  +------+---------------------------------------------------------+  ---
    ///  |  54  |                Target DOMAIN Name Data                  |
    ///  +------+---------------------------------------------------------+
    ///  |  ??  |                User Name Data                           |
    ///  +------+---------------------------------------------------------+
    ///  |  ??  |                Workstation Name Data                    |
    ///  +------+---------------------------------------------------------+
    ///  |  ??  |                Lan Manager Data                         |  --+--- pre-V2
    ///  +------+---------------------------------------------------------+  --+
    ///  |  ??  |                NTLM Data                                |  --+
    ///  +------+---------------------------------------------------------+  --+
    ///  |  ??  |                Session Key Data                         |  --+
    ///  +------+---------------------------------------------------------+  --+
    ///--------------------------------------------------------------------------------------------
    internal class Message1 : Message
    {
        //Message type 1 contains
        // Type 1 NTLM message, this is sent from client to Proxy
        // All we do is configure the flags to use, the type and signature is already set by default


        public Message1()
        {
            this.MsgType = MESSAGE_TYPE.TYPE_1;
            this.Flags = FLAGS.NEGOTIATE_UNICODE | //Indicates that Unicode strings are supported for use in security buffer data.
                FLAGS.NEGOTIATE_OEM |              //Indicates that OEM strings are supported for use in security buffer data.

                FLAGS.REQUEST_TARGET |             //Requests that the server's authentication realm be included in
                                                   //the Type 2 message

                FLAGS.NEGOTIATE_NTLM |             //Indicates that NTLM authentication is being used.

                FLAGS.NEGOTIATE_ALWAYS_SIGN;       //Indicates that the authenticated communication between the client
                                                   //and server should have the "Always Sign" property. 
        }

        // Get the string encoded in base64. We need to do nothing special to a type 1 message.
        public string GetString()
        {
            // Fixed 48-byte message; the domain and workstation buffers stay zero, meaning none
            // are sent.
            byte[] msg = new byte[48];

            BinaryWriter bWriter = new BinaryWriter(new MemoryStream(msg));
            bWriter.WriteNTLMSignature(this.Signature);
            bWriter.WriteNTLMMessageType(this.MsgType);
            bWriter.WriteNTLMFlags(this.Flags, 12);
            // OS version sits at offset 32 (0x20).
            bWriter.WriteNTLMOsVersion(32);

            return Message.Encode(msg);
        }
    }

    internal class Message2 : Message
    {
        public string Target;     //Domain or server name that the server on the target system 
        public byte[] Challenge;  //8 byte random challenge sent by host to be encrypted by client with client password hash
        public byte[] Context;    //Not sure what this is...
        public byte[] TargetInfo; //String specifying special variables defined by NTLM authentication.

        private SecurityBuffer TargetBlock;
        private SecurityBuffer TargetInformationBlock;

        public Message2(string authHeader)
        {
            this.MsgType = MESSAGE_TYPE.TYPE_2;

            TargetBlock = new SecurityBuffer();
            TargetInformationBlock = new SecurityBuffer();

            this.Challenge = new byte[8];
            this.Context = new byte[8];

            // make sure we are setup
            this.ParseAuthHeader(authHeader);
        }

        // Retrieve the type 2 header etc. Obtain our challenge, flags, etc.
        public bool ParseAuthHeader(string authHeader)
        {
            // Returns false without throwing on missing or non-NTLM input, leaving fields at their
            // defaults.
            if (string.IsNullOrEmpty(authHeader) || !authHeader.StartsWith("NTLM ")) return false;

            var reader = new BinaryReader(new MemoryStream(Convert.FromBase64String(authHeader.Substring(5))));

            if (reader.ReadNTLMSignature() != Signature) return false;
            if (reader.ReadNTLMMessageType() != this.MsgType) return false;

            reader.ReadNTLMSecurityBuffer(ref TargetBlock, 12);
            // Flags are read before the target name is decoded because the encoding depends on
            // them.
            Flags = reader.ReadNTLMFlags(20);

            // The challenge follows the flags directly, at offset 24.
            Challenge = reader.ReadBytes(8);

            // Target info descriptor lives at offset 40 (0x28).
            reader.ReadNTLMSecurityBuffer(ref TargetInformationBlock, 40);

            byte[] targetName = reader.ReadNTLMSecurityBufferContent(TargetBlock);

            this.Target = this.GetEncodedString(targetName);
            this.TargetInfo = reader.ReadNTLMSecurityBufferContent(TargetInformationBlock);

            return true;
        }
    }
    #endregion
}
