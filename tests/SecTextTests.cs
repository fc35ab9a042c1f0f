/*
 * Checks that UIRobot.GetStringFromSecText turns Base64 AES text back into its plain string. Each
 * test encrypts with a key it derives itself and expects the original text to come back.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using UIRobotCore;
using Xunit;

namespace UIRobotCore.Tests
{
    public class SecTextTests
    {
        private static string Encrypt(byte[] key, string text)
        {
            // The key is cut or zero-filled to 24 bytes, an AES-192 key; a 16-byte MD5 hash fills
            // the first 16 bytes and leaves 8 zero bytes.
            byte[] aesKey = new byte[24];
            Array.Copy(key, aesKey, Math.Min(key.Length, aesKey.Length));
            using (Aes aes = Aes.Create())
            {
                aes.Key = aesKey;
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;
                byte[] plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        [Fact]
        public void DecryptsWithTheKeyOfTheSortedSelectorWithoutHtmlTitleAndUrl()
        {
            string selector = "{\"wnd\":[{\"title\":\"Login\",\"app\":\"demo\"}],\"html\":{\"url\":\"http://x\",\"tag\":\"INPUT\",\"title\":\"t\"}}";
            // The same selector with keys sorted at each level and the html url and title dropped;
            // its MD5 hash is the key.
            string keyText = "{\"html\":{\"tag\":\"INPUT\"},\"wnd\":[{\"app\":\"demo\",\"title\":\"Login\"}]}";
            byte[] key;
            using (MD5 md5 = MD5.Create())
            {
                key = md5.ComputeHash(Encoding.UTF8.GetBytes(keyText));
            }

            Assert.Equal("s3cret pässword", new UIRobot().GetStringFromSecText(selector, Encrypt(key, "s3cret pässword")));
        }

        [Fact]
        public void EmptySelectorUsesTheDomainKeyAndEmptyTextStaysEmpty()
        {
            UIRobot robot = new UIRobot();
            Assert.Equal("", robot.GetStringFromSecText("{\"wnd\":[]}", ""));
            // With an empty selector, the key is the UTF-8 bytes of that text itself, not a hash.
            Assert.Equal("pin 1234", robot.GetStringFromSecText("", Encrypt(Encoding.UTF8.GetBytes("PLACEHOLDER_robot"), "pin 1234")));
        }
    }
}
