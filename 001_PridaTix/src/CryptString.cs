using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Interop;

namespace PridaTix
{
    public class CryptString
    {
        private static Encoding encoding;

        static CryptString()
        {
            encoding = App.NewMailEncoding;
        }

        public static string Encrypt(string data, string password)
        {
            try
            {
                if (data.Length > 0 && password.Length > 0)
                {
                    return Convert.ToBase64String(Encrypt(encoding.GetBytes(data), password));
                }
                else
                {
                    return "";
                }
            }
            catch
            {
                return "";
            }
        }

        public static string Decrypt(string data, string password)
        {
            try
            {
                if (data.Length > 0 && password.Length > 0)
                {
                    return new StreamReader(InternalDecrypt(Convert.FromBase64String(data), password), encoding).ReadToEnd();
                }
                else
                {
                    return "";
                }
            }
            catch
            {
                return "";
            }
        }

        public static bool Encrypt(string inFile, string outFile, string password)
        {
            try
            {
                if (inFile.Length > 0 && outFile.Length > 0 && password.Length > 0 && App.SafeFileExists(inFile) && !App.SafeFileExists(outFile))
                {
                    var encrypted = Encrypt(File.ReadAllBytes(inFile), password);
                    File.WriteAllBytes(outFile, encrypted);
                    return App.SafeFileExists(outFile);
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №369:   " + ex.Message);
                }
            }
            return false;
        }

        public static bool Decrypt(string inFile, string outFile, string password)
        {
            try
            {
                if (inFile.Length > 0 && outFile.Length > 0 && password.Length > 0 && App.SafeFileExists(inFile) && !App.SafeFileExists(outFile))
                {
                    CryptoStream cryptoStream = InternalDecrypt(File.ReadAllBytes(inFile), password);

                    using (FileStream outStream = new FileStream(outFile, FileMode.Create, FileAccess.Write))
                    {
                        // Decrypt from the source to the output file.
                        try
                        {
                            int c = cryptoStream.ReadByte();
                            while (c != -1)
                            {
                                outStream.WriteByte((byte)c);
                                c = cryptoStream.ReadByte();
                            }
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode)
                            {
                                App.DebugMsg("СОБЫТИЕ №370:   " + ex.Message);
                            }
                            outStream.Close();
                            File.Delete(outFile);
                            return false;
                        }
                    }
                    try
                    {
                        cryptoStream.Close();
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №371:   " + ex.Message);
                        }
                    }
                    return App.SafeFileExists(outFile);
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №372:   " + ex.Message);
                }
            }
            return false;
        }

        public static string DecryptS(string data)
        {
            return Decrypt(data, DioTask.tsk);
        }

        public static byte[] Encrypt(byte[] data, string password)
        {
            ICryptoTransform transform;
            Rijndael rijndael;
            PasswordDeriveBytes deriveBytes;
            MemoryStream stream;
            rijndael = Rijndael.Create();

            deriveBytes = new PasswordDeriveBytes(password, null);
            rijndael.IV = new byte[16];
            rijndael.Key = deriveBytes.GetBytes(16);

            transform = rijndael.CreateEncryptor();

            stream = new MemoryStream();

            try
            {
                using (CryptoStream encryptionStream = new CryptoStream(stream, transform, CryptoStreamMode.Write))
                {

                    encryptionStream.Write(data, 0, data.Length);
                    encryptionStream.FlushFinalBlock();
                    encryptionStream.Dispose();
                }
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №373:   " + ex.Message);
                }
            }
            try
            {
                transform.Dispose();
            }
            catch (Exception ex)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №374:   " + ex.Message);
                }
            }

            return stream.ToArray();
        }

        public static byte[] Decrypt(byte[] data, string password)
        {
            using (var inStream = InternalDecrypt(data, password))
            using (var outStream = new MemoryStream())
            {
                inStream.CopyTo(outStream);
                return outStream.ToArray();
            }
        }

        private static CryptoStream InternalDecrypt(byte[] data, string password)
        {
            var transform = Rijndael.Create().CreateDecryptor(new PasswordDeriveBytes(password, null).GetBytes(16), new byte[16]);
            return new CryptoStream(new MemoryStream(data), transform, CryptoStreamMode.Read);
        }

        public static string EncryptS(string data)
        {
            return Encrypt(data, DioTask.tsk);
        }
    }
}
