/*
 * Seals and opens module packages laid out as a five-byte magic header, a random 16-byte IV,
 * AES-CBC ciphertext with PKCS7 padding, and a trailing HMAC-SHA256 of everything before it. The
 * same 32-byte key serves both AES and the MAC. DecryptBlob checks the header and the MAC before
 * decrypting anything. DeriveModuleKey produces such a key from a module id, and the hex helpers
 * convert between bytes and lowercase text.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Dratetra.Core.Common;

namespace Dratetra.Core.Modules
{
    /// <summary>
    /// 模块加密。WYBL1：Magic 5B | IV 16B | CT(PKCS7) | HMAC-SHA256(32B)。
    /// 全部静态运算，无 I/O。
    /// </summary>
    public static class ModuleCrypto
    {
        private static readonly byte[] Magic =
        {
            (byte)'W', (byte)'Y', (byte)'B', (byte)'L', (byte)'1'
        };

        /// <summary>
        /// Example: 20 bytes of plaintext pad to 32 bytes of ciphertext, giving a blob of 5 + 16 +
        /// 32 + 32 = 85 bytes. A new IV is generated on every call, so equal inputs give different
        /// blobs.
        /// </summary>
        public static byte[] EncryptBlob(byte[] plaintext, byte[] key)
        {
            if (plaintext == null || key == null || key.Length != 32)
            {
                throw new DratetraException("加密参数无效：密钥必须为 32 字节。");
            }
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.GenerateIV();
                using (ICryptoTransform enc = aes.CreateEncryptor())
                {
                    byte[] ct = enc.TransformFinalBlock(plaintext, 0, plaintext.Length);
                    byte[] body = new byte[Magic.Length + 16 + ct.Length];
                    Buffer.BlockCopy(Magic, 0, body, 0, Magic.Length);
                    Buffer.BlockCopy(aes.IV, 0, body, Magic.Length, 16);
                    Buffer.BlockCopy(ct, 0, body, Magic.Length + 16, ct.Length);

                    byte[] blob = new byte[body.Length + 32];
                    Buffer.BlockCopy(body, 0, blob, 0, body.Length);
                    // The MAC covers the magic, the IV and the ciphertext, so changing any of
                    // them, the header included, fails verification.
                    using (var hmac = new HMACSHA256(key))
                    {
                        byte[] mac = hmac.ComputeHash(body);
                        Buffer.BlockCopy(mac, 0, blob, body.Length, 32);
                    }
                    return blob;
                }
            }
        }

        public static byte[] DecryptBlob(byte[] blob, byte[] key)
        {
            // 53 bytes (header, IV and MAC with no ciphertext) is the smallest length that passes
            // this check.
            if (blob == null || key == null || key.Length != 32 || blob.Length < Magic.Length + 16 + 32)
            {
                throw new DratetraException("模块包格式无效（长度不足或密钥错误）。");
            }
            for (int i = 0; i < Magic.Length; i++)
            {
                if (blob[i] != Magic[i])
                {
                    throw new DratetraException("模块包格式无效（魔数不符）。");
                }
            }
            int macOffset = blob.Length - 32;
            // 恒时比较（自研 FixedTimeEquals）
            byte[] recorded = new byte[32];
            Buffer.BlockCopy(blob, macOffset, recorded, 0, 32);
            byte[] computed;
            using (var hmac = new HMACSHA256(key))
            {
                // The MAC is checked before decryption, so a tampered blob or a wrong key fails
                // with the integrity message instead of a padding error.
                computed = hmac.ComputeHash(blob, 0, macOffset);
            }
            if (!FixedTimeEquals(recorded, computed))
            {
                throw new DratetraException("模块包完整性校验失败（HMAC 不符，可能被篡改）。");
            }
            byte[] iv = new byte[16];
            Buffer.BlockCopy(blob, Magic.Length, iv, 0, 16);
            // The ciphertext lies between the IV and the MAC, so an 85-byte blob gives 85 - 32 -
            // 21 = 32 bytes.
            int ctLen = macOffset - Magic.Length - 16;
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform dec = aes.CreateDecryptor())
                {
                    return dec.TransformFinalBlock(blob, Magic.Length + 16, ctLen);
                }
            }
        }

        public static string Sha256Hex(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                // Always returns 64 lowercase hex characters.
                return ToHex(sha.ComputeHash(data));
            }
        }

        public static string ToHex(byte[] data)
        {
            var sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
            {
                // The high nibble comes first, so 0xAF becomes "af".
                sb.Append("0123456789abcdef"[b >> 4]).Append("0123456789abcdef"[b & 0x0F]);
            }
            return sb.ToString();
        }

        public static byte[] FromHex(string hex)
        {
            // Null, empty and odd-length input is rejected before parsing. Digits of either case
            // are accepted, so "aF" and "AF" both give 0xAF.
            if (hex == null || hex.Length == 0 || (hex.Length & 1) == 1)
            {
                throw new DratetraException("十六进制字符串无效。");
            }
            var buf = new byte[hex.Length / 2];
            for (int i = 0; i < buf.Length; i++)
            {
                int hi = HexVal(hex[i * 2]), lo = HexVal(hex[i * 2 + 1]);
                if (hi < 0 || lo < 0)
                {
                    throw new DratetraException("十六进制字符串无效。");
                }
                buf[i] = (byte)((hi << 4) | lo);
            }
            return buf;
        }

        public static byte[] DeriveModuleKey(string moduleId)
        {
            if (string.IsNullOrEmpty(moduleId))
            {
                throw new DratetraException("模块 id 为空，无法派生钥匙。");
            }
            byte[] seed = FromHex("0000000000000000000000000000000000000000000000000000000000000000");
            // The info string prefixes the module id. The HMAC output is 32 bytes, matching the
            // key length that EncryptBlob and DecryptBlob require, and the same id always yields
            // the same key.
            byte[] info = Encoding.UTF8.GetBytes("dratetra-free:" + moduleId);
            using (var hmac = new HMACSHA256(seed))
            {
                return hmac.ComputeHash(info);
            }
        }

        // ---- 自研辅助 ----

        private static int HexVal(char c)
        {
            if (c >= '0' && c <= '9')
            {
                return c - '0';
            }
            if (c >= 'a' && c <= 'f')
            {
                return c - 'a' + 10;
            }
            if (c >= 'A' && c <= 'F')
            {
                return c - 'A' + 10;
            }
            return -1;
        }

        /// <summary>
        /// Combines every byte difference with OR instead of returning at the first mismatch, so
        /// the time taken does not depend on where the arrays differ.
        /// </summary>
        private static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }
            int r = 0;
            for (int i = 0; i < a.Length; i++)
            {
                r |= a[i] ^ b[i];
            }
            return r == 0;
        }
    }
}
