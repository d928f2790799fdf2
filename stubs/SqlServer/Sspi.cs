// Part of the SQL Server stand-in (stubs/SqlServer). Stands in for the Windows domain's sign-in behind
// SQL Server's integrated security (LOGIN7 with fIntSecurity, then SSPI tokens): it answers the client's
// SPNEGO/NTLM NEGOTIATE with an NTLM CHALLENGE, and logs the session in under the account that the
// client's NTLM AUTHENTICATE names (DOMAIN\user). The domain's password check is not rebuilt.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>The server side of one integrated-security login: SPNEGO (RFC 4178) carrying NTLM (MS-NLMP),
    /// or bare NTLM tokens.</summary>
    public sealed class SspiAuthenticator
    {
        // 1.3.6.1.5.5.2 (SPNEGO) and 1.3.6.1.4.1.311.2.2.10 (NTLMSSP), DER contents.
        static readonly byte[] SpnegoOid = { 0x2b, 0x06, 0x01, 0x05, 0x05, 0x02 };
        static readonly byte[] NtlmOid = { 0x2b, 0x06, 0x01, 0x04, 0x01, 0x82, 0x37, 0x02, 0x02, 0x0a };
        static readonly byte[] NtlmSignature = Encoding.ASCII.GetBytes("NTLMSSP\0");

        const uint Unicode = 0x1, Oem = 0x2, RequestTarget = 0x4, Sign = 0x10, Seal = 0x20, LmKey = 0x80,
            Ntlm = 0x200, AlwaysSign = 0x8000, TargetTypeServer = 0x20000, ExtendedSessionSecurity = 0x80000,
            TargetInfo = 0x800000, Neg128 = 0x20000000, KeyExchange = 0x40000000, Neg56 = 0x80000000;

        // Negotiate flags that the server grants when the client asks for them.
        const uint Granted = Unicode | Oem | Sign | Seal | LmKey | AlwaysSign | ExtendedSessionSecurity | Neg128 | KeyExchange | Neg56;

        bool challengeSent;

        /// <summary>Takes one client SSPI token. Returns false with the token to send back while the exchange goes on;
        /// true with the login ("DOMAIN\user") once the client's AUTHENTICATE arrives (serverToken is then null: the
        /// LOGINACK follows at once; a closing SPNEGO token would need a mechListMIC keyed by the user's password).
        /// Throws SqlError 18452 for a token that is not an NTLM login.</summary>
        public bool Step(byte[] clientToken, out byte[] serverToken, out string login)
        {
            serverToken = null;
            login = null;
            if (clientToken == null || clientToken.Length == 0) throw Failed();

            bool spnego = true, ntlmFirst = true;
            byte[] ntlm;
            if (StartsWith(clientToken, 0, NtlmSignature)) { spnego = false; ntlm = clientToken; }
            else if (clientToken[0] == 0x60) ntlm = ReadNegTokenInit(clientToken, out ntlmFirst);
            else if (clientToken[0] == 0xa1) ntlm = ReadNegTokenResp(clientToken);
            else throw Failed();

            if (ntlm == null)
            {
                // No NTLM token yet (none sent, or one for the client's first choice, which is not NTLM):
                // pick NTLM and ask for its first token.
                serverToken = NegTokenResp(ntlmFirst ? (byte)1 : (byte)3, null);
                return false;
            }
            if (ntlm.Length < 12 || !StartsWith(ntlm, 0, NtlmSignature)) throw Failed();
            switch (BitConverter.ToUInt32(ntlm, 8))
            {
                case 1:
                    byte[] challenge = Challenge(ntlm.Length >= 16 ? BitConverter.ToUInt32(ntlm, 12) : Unicode);
                    challengeSent = true;
                    serverToken = spnego ? NegTokenResp(1, challenge) : challenge;
                    return false;
                case 3:
                    if (!challengeSent) throw Failed();
                    login = ReadLogin(ntlm);
                    return true;
                default:
                    throw Failed();
            }
        }

        static SqlError Failed()
        {
            return new SqlError(18452, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.", 14);
        }

        // ---- NTLM (MS-NLMP 2.2.1) ----

        static byte[] Challenge(uint clientFlags)
        {
            uint flags = (clientFlags & Granted) | RequestTarget | Ntlm | TargetTypeServer | TargetInfo;
            if ((flags & Unicode) != 0) flags &= ~Oem;
            if ((flags & ExtendedSessionSecurity) != 0) flags &= ~LmKey;
            Encoding text = (flags & Unicode) != 0 ? Encoding.Unicode : Encoding.ASCII;

            string computer = Environment.MachineName.ToUpperInvariant();
            string dnsName = Dns.GetHostName().ToLowerInvariant();
            byte[] targetName = text.GetBytes(computer);

            var info = new MemoryStream();
            AvPair(info, 2, computer);  // MsvAvNbDomainName: a machine outside a domain is its own domain
            AvPair(info, 1, computer);  // MsvAvNbComputerName
            AvPair(info, 4, dnsName);   // MsvAvDnsDomainName
            AvPair(info, 3, dnsName);   // MsvAvDnsComputerName
            AvPair(info, 7, BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc())); // MsvAvTimestamp
            AvPair(info, 0, new byte[0]); // MsvAvEOL
            byte[] targetInfo = info.ToArray();

            byte[] serverChallenge = new byte[8];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(serverChallenge);

            const int header = 56; // 48 bytes of fields and 8 of version (left zero: the VERSION flag is not set)
            var msg = new byte[header + targetName.Length + targetInfo.Length];
            Array.Copy(NtlmSignature, msg, 8);
            PutUInt32(msg, 8, 2);
            PutField(msg, 12, targetName.Length, header);
            PutUInt32(msg, 20, flags);
            Array.Copy(serverChallenge, 0, msg, 24, 8);
            PutField(msg, 40, targetInfo.Length, header + targetName.Length);
            Array.Copy(targetName, 0, msg, header, targetName.Length);
            Array.Copy(targetInfo, 0, msg, header + targetName.Length, targetInfo.Length);
            return msg;
        }

        static string ReadLogin(byte[] auth)
        {
            if (auth.Length < 64) throw Failed();
            Encoding text = (BitConverter.ToUInt32(auth, 60) & Unicode) != 0 ? Encoding.Unicode : Encoding.ASCII;
            string domain = text.GetString(Field(auth, 28));
            string user = text.GetString(Field(auth, 36));
            if (user.Length == 0) throw Failed(); // anonymous
            return domain.Length == 0 ? user : domain + "\\" + user;
        }

        static byte[] Field(byte[] msg, int at)
        {
            int length = BitConverter.ToUInt16(msg, at);
            int offset = (int)BitConverter.ToUInt32(msg, at + 4);
            if (offset < 0 || offset + length > msg.Length) throw Failed();
            var value = new byte[length];
            Array.Copy(msg, offset, value, 0, length);
            return value;
        }

        static void PutField(byte[] msg, int at, int length, int offset)
        {
            msg[at] = (byte)length; msg[at + 1] = (byte)(length >> 8);
            msg[at + 2] = (byte)length; msg[at + 3] = (byte)(length >> 8);
            PutUInt32(msg, at + 4, (uint)offset);
        }

        static void PutUInt32(byte[] msg, int at, uint value)
        {
            Array.Copy(BitConverter.GetBytes(value), 0, msg, at, 4);
        }

        static void AvPair(MemoryStream info, ushort id, string value)
        {
            AvPair(info, id, Encoding.Unicode.GetBytes(value));
        }

        static void AvPair(MemoryStream info, ushort id, byte[] value)
        {
            info.Write(BitConverter.GetBytes(id), 0, 2);
            info.Write(BitConverter.GetBytes((ushort)value.Length), 0, 2);
            info.Write(value, 0, value.Length);
        }

        static bool StartsWith(byte[] data, int at, byte[] prefix)
        {
            if (data.Length - at < prefix.Length) return false;
            for (int i = 0; i < prefix.Length; i++) if (data[at + i] != prefix[i]) return false;
            return true;
        }

        // ---- SPNEGO (RFC 4178), minimal DER ----

        // [APPLICATION 0] { OID spnego, [0] NegTokenInit { [0] mechTypes, [1] reqFlags, [2] mechToken, [3] mechListMIC } }.
        // Returns the NTLM token, or null when there is none (no mechToken, or NTLM is not the client's first choice).
        static byte[] ReadNegTokenInit(byte[] token, out bool ntlmFirst)
        {
            int pos = 0;
            var app = ReadTlv(token, ref pos, 0x60);
            int inner = app.Start;
            var oid = ReadTlv(token, ref inner, 0x06);
            if (!StartsWith(token, oid.Start, SpnegoOid) || oid.Length != SpnegoOid.Length) throw Failed();
            var init = ReadTlv(token, ref inner, 0xa0);
            int seqPos = init.Start;
            var seq = ReadTlv(token, ref seqPos, 0x30);

            bool ntlmOffered = false;
            ntlmFirst = false;
            byte[] mechToken = null;
            for (int pos2 = seq.Start; pos2 < seq.End;)
            {
                var element = ReadTlv(token, ref pos2, -1);
                int at = element.Start;
                if (element.Tag == 0xa0)
                {
                    var types = ReadTlv(token, ref at, 0x30);
                    for (int p = types.Start, index = 0; p < types.End; index++)
                    {
                        var mech = ReadTlv(token, ref p, 0x06);
                        if (mech.Length == NtlmOid.Length && StartsWith(token, mech.Start, NtlmOid))
                        {
                            ntlmOffered = true;
                            ntlmFirst = index == 0;
                        }
                    }
                }
                else if (element.Tag == 0xa2) mechToken = ReadTlv(token, ref at, 0x04).Bytes(token);
            }
            if (!ntlmOffered) throw Failed();
            return ntlmFirst ? mechToken : null;
        }

        // [1] NegTokenResp { [0] negState, [1] supportedMech, [2] responseToken, [3] mechListMIC }: the responseToken.
        static byte[] ReadNegTokenResp(byte[] token)
        {
            int pos = 0;
            var resp = ReadTlv(token, ref pos, 0xa1);
            int seqPos = resp.Start;
            var seq = ReadTlv(token, ref seqPos, 0x30);
            for (int p = seq.Start; p < seq.End;)
            {
                var element = ReadTlv(token, ref p, -1);
                int at = element.Start;
                if (element.Tag == 0xa2) return ReadTlv(token, ref at, 0x04).Bytes(token);
            }
            throw Failed();
        }

        // negState 1 = accept-incomplete, 3 = request-mic; supportedMech is always NTLM.
        static byte[] NegTokenResp(byte negState, byte[] responseToken)
        {
            byte[] state = Der(0xa0, Der(0x0a, new[] { negState }));
            byte[] mech = Der(0xa1, Der(0x06, NtlmOid));
            byte[] body = responseToken == null ? Concat(state, mech) : Concat(state, mech, Der(0xa2, Der(0x04, responseToken)));
            return Der(0xa1, Der(0x30, body));
        }

        struct Tlv
        {
            public byte Tag;
            public int Start, Length;
            public int End { get { return Start + Length; } }
            public byte[] Bytes(byte[] data)
            {
                var value = new byte[Length];
                Array.Copy(data, Start, value, 0, Length);
                return value;
            }
        }

        // Reads one DER element at pos (tag, definite length) and moves pos past it; expectedTag -1 takes any tag.
        static Tlv ReadTlv(byte[] data, ref int pos, int expectedTag)
        {
            if (pos + 2 > data.Length) throw Failed();
            var tlv = new Tlv { Tag = data[pos++] };
            if (expectedTag >= 0 && tlv.Tag != expectedTag) throw Failed();
            int length = data[pos++];
            if (length >= 0x80)
            {
                int count = length & 0x7f;
                if (count == 0 || count > 3 || pos + count > data.Length) throw Failed();
                length = 0;
                for (int i = 0; i < count; i++) length = (length << 8) | data[pos++];
            }
            if (pos + length > data.Length) throw Failed();
            tlv.Start = pos;
            tlv.Length = length;
            pos += length;
            return tlv;
        }

        static byte[] Der(byte tag, byte[] content)
        {
            int n = content.Length;
            byte[] length = n < 0x80 ? new[] { (byte)n }
                : n < 0x100 ? new byte[] { 0x81, (byte)n }
                : n < 0x10000 ? new byte[] { 0x82, (byte)(n >> 8), (byte)n }
                : new byte[] { 0x83, (byte)(n >> 16), (byte)(n >> 8), (byte)n };
            return Concat(new[] { tag }, length, content);
        }

        static byte[] Concat(params byte[][] parts)
        {
            var all = new MemoryStream();
            foreach (var part in parts) all.Write(part, 0, part.Length);
            return all.ToArray();
        }
    }
}
