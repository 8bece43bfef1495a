// Stand-in of the NTLM helper program: it speaks the helper's line protocol and reads the
// client's NTLM messages, but asks no domain and checks no password.
//   YR          -> TT <base64 CHALLENGE message>
//   KK <base64> -> AF DOMAIN\user, or NA <reason>
//   anything else -> BH <reason>
using System;
using System.Security.Cryptography;
using System.Text;

namespace mswin_ntlm_auth
{
    static class Program
    {
        static void Main()
        {
            string Line;
            while ((Line = Console.ReadLine()) != null)
            {
                Console.WriteLine(Answer(Line));
                Console.Out.Flush();
            }
        }

        static string Answer(string Line)
        {
            if (Line == "YR")
            {
                return "TT " + Convert.ToBase64String(Challenge());
            }
            if (!Line.StartsWith("KK "))
            {
                return "BH unknown request";
            }
            byte[] Message;
            try
            {
                Message = Convert.FromBase64String(Line.Substring(3).Trim());
            }
            catch (FormatException)
            {
                return "NA bad base64";
            }
            if (Message.Length < 64 || Encoding.ASCII.GetString(Message, 0, 8) != "NTLMSSP\0" || BitConverter.ToInt32(Message, 8) != 3)
            {
                return "NA not an NTLM AUTHENTICATE message";
            }
            bool Unicode = (BitConverter.ToInt32(Message, 60) & 1) != 0;
            string Domain = Field(Message, 28, Unicode);
            string User = Field(Message, 36, Unicode);
            if (User == "")
            {
                return "NA no user name";
            }
            return "AF " + (Domain == "" ? Environment.UserDomainName : Domain) + "\\" + User;
        }

        /// <summary>
        /// a string of the message from its (length, room, offset) field
        /// </summary>
        static string Field(byte[] Message, int At, bool Unicode)
        {
            int Length = BitConverter.ToUInt16(Message, At);
            int Offset = BitConverter.ToInt32(Message, At + 4);
            return (Unicode ? Encoding.Unicode : Encoding.ASCII).GetString(Message, Offset, Length);
        }

        /// <summary>
        /// CHALLENGE message: fresh 8-byte challenge, the helper's domain as target
        /// </summary>
        static byte[] Challenge()
        {
            byte[] Target = Encoding.Unicode.GetBytes(Environment.UserDomainName.ToUpper());
            byte[] Message = new byte[48 + Target.Length];
            Encoding.ASCII.GetBytes("NTLMSSP\0").CopyTo(Message, 0);
            BitConverter.GetBytes(2).CopyTo(Message, 8);
            BitConverter.GetBytes((short)Target.Length).CopyTo(Message, 12);
            BitConverter.GetBytes((short)Target.Length).CopyTo(Message, 14);
            BitConverter.GetBytes(48).CopyTo(Message, 16);
            // unicode, target requested, NTLM, always sign, target is a domain
            BitConverter.GetBytes(0x00018205).CopyTo(Message, 20);
            byte[] Nonce = new byte[8];
            new RNGCryptoServiceProvider().GetBytes(Nonce);
            Nonce.CopyTo(Message, 24);
            Target.CopyTo(Message, 48);
            return Message;
        }
    }
}
