/*
 * Reversible XOR between text and uppercase hex: each character is XORed with the key character at
 * the same position modulo the key length. Encrypt and decrypt apply that one operation in
 * opposite directions.
 */
using System;
using System.Windows.Forms;

namespace HistPojazdN
{
    public class TToolsCrypto
    {
        private readonly string strXorKey;

        public TToolsCrypto(string strKey)
        {
            strXorKey = strKey;
        }

        private string ByteArrToHexStr(byte[] arr)
        {
            // Two uppercase hex digits per byte; e.g. {0x0A, 0xFF} gives 0AFF.
            System.Text.StringBuilder hex = new System.Text.StringBuilder(arr.Length * 2);
            foreach (byte b in arr)
            {
                hex.AppendFormat("{0:X2}", b);
            }
            return hex.ToString();
        }

        private byte[] HexStrToByteArr(string strHex)
        {
            // The length is halved with integer division, so an odd trailing digit is ignored;
            // e.g. ABC gives the single byte 0xAB.
            byte[] bArr = new byte[strHex.Length / 2];
            for (int i = 0; i < bArr.Length; i++)
            {
                bArr[i] = Convert.ToByte(strHex.Substring(i * 2, 2), 16);
            }
            return bArr;
        }

        public string fncEncryptString(string strText)
        {
            byte[] resultBytes = new byte[strText.Length];
            for (int i = 0; i < strText.Length; i++)
            {
                // The cast keeps only the low eight bits, so characters above U+00FF do not decode
                // back unchanged.
                resultBytes[i] = (byte)(strText[i] ^ strXorKey[i % strXorKey.Length]);
            }
            return ByteArrToHexStr(resultBytes);
        }

        public string fncDecryptString(string strHex)
        {
            byte[] data = HexStrToByteArr(strHex);
            char[] result = new char[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                // Uses the same key character at each position as encryption did, so XOR restores
                // each original one-byte character.
                result[i] = (char)(data[i] ^ strXorKey[i % strXorKey.Length]);
            }
            return new string(result);
        }
    }
}
