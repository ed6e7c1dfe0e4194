using System;
using System.IO;
using System.Security.Cryptography;


namespace JalraRa
{
    class GarnovoAes
        {
        const int KeySize = 256;


        byte[] Key;

        public GarnovoAes(byte[] Key)
            {
            this.Key = Key;
            }
		public GarnovoAes(string sKey)
		{
			int i;

			byte[] ba = System.Text.Encoding.ASCII.GetBytes(sKey);
			// The key is always 32 bytes (AES-256). Longer strings are cut to their first 32 ASCII
			// bytes. Shorter ones are padded with 0xdf, so "abc" gives 3 text bytes and 29 pad
			// bytes.
			Key = new byte[32];

			for (i = 0; i < 32; i++)
			{
				if (i >= ba.Length)
				{
					Key[i] = 0xdf;
				}
				else
				{
					Key[i] = ba[i];
				}
			}
		}


        public byte[] EncryptStringToBytes_Aes(string ClearText)
            {
            // Encrypt and decrypt must build the IV the same way, or the first block decrypts
            // wrongly.
            var IV = new byte[16];

            foreach (int x in IV) IV[x]=00;


            using (Aes aesAlg = Aes.Create())
                {

                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(Key, IV);

                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                    {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                            {

                            // Write all data to the stream.
                            swEncrypt.Write(ClearText);
                            }

						// Disposing the writer closes the CryptoStream, which writes the final
						// padded block. ToArray still works on the closed MemoryStream.
						return msEncrypt.ToArray();
					    }


                    }

                }

            }

        /// <summary>
        /// Only the first ClearTextLen bytes are encrypted. With the default padding the output is
        /// rounded up to the next full 16-byte block, so 20 bytes give 32 and 16 bytes give 32.
        /// </summary>
        public byte[] EncryptBytesToBytes_Aes(byte[] ClearText, int ClearTextLen)
			{

			var IV = new byte[16];

			foreach (int x in IV) IV[x] = 00;   //  the IV Bytes should be the same as with the decrypt function


			using (Aes aesAlg = Aes.Create())
				{

				// Create an encryptor to perform the stream transform.
				ICryptoTransform encryptor = aesAlg.CreateEncryptor(Key, IV);


				using (MemoryStream msEncrypt = new MemoryStream())
					{
					using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
						{
						csEncrypt.Write(ClearText, 0, ClearTextLen);
						}

					// This runs after the CryptoStream is disposed, so the final block is
					// included.
					return msEncrypt.ToArray();
					}
				}
			}

        /// <summary>
        /// Returns null if reading the decrypted stream fails, for example with a wrong key or bad
        /// padding.
        /// </summary>
        public string DecryptStringFromBytes_Aes(byte[] cipherText)
            {

            // Declare the string used to hold
            // the decrypted text.
            string plaintext=null;

            // Create an Aes object
            // with the specified key and IV.
            var IV = new byte[16];

            foreach (int x in IV)
                IV[x] = 00;

            using (Aes aesAlg = Aes.Create())
            {

                // Create a decryptor to perform the stream transform.
                ICryptoTransform decryptor = aesAlg.CreateDecryptor(Key, IV);

                // Create the streams used for decryption.
                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {

                            // Read the decrypted bytes from the decrypting stream
                            // and place them in a string.
    
                            try
                            {
                                plaintext = srDecrypt.ReadToEnd();
                            }
                            catch (Exception)
                            {
                            }
                        }

                    }
                }
            }

            return plaintext;

            }
        public byte[] DecryptBytesFromBytes_Aes(byte[] cipherText)
            {

            // Create an Aes object
            // with the specified key and IV.
            var IV = new byte[16];
			// Padding only adds bytes, so the plaintext never exceeds the ciphertext length and
			// this buffer is always large enough.
			byte[] plainTextBuffer = new byte [cipherText.Length];
            foreach (int x in IV)
                IV[x] = 00;

			try
				{
				using (Aes aesAlg = Aes.Create())
					{

					// Create a decryptor to perform the stream transform.
					ICryptoTransform decryptor = aesAlg.CreateDecryptor(Key, IV);

					// Create the streams used for decryption.
					using (MemoryStream msDecrypt = new MemoryStream(cipherText))
						{
						using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
							{
							int n = 0, Count;
							// Read may return fewer bytes than asked, so the loop runs until it
							// returns 0.
							while ((Count = csDecrypt.Read(plainTextBuffer, n, cipherText.Length - n)) > 0)
								n += Count;
							byte[] Data =new byte[n];
							for(n--;n>=0;n--)
								{
								Data[n] = plainTextBuffer[n];
								}

							return Data;
							}

						}
					}
				}
			catch
				{
				}
			// Reached on any failure inside the try, such as a wrong key or corrupt data.
			return null;

            }
        }
}
