using System;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// Contains the JudgeDecryptor class.
/// This class is used to handle the decryption of individual files
/// and to store information about a single encrypted files.
/// </summary>
namespace JudgeDecryptor
{
    /// <summary>
    /// The JudgeDecryptor class contains a single file encrypted
    /// by the Judge Ransomware, that allows it to be decrypted by this tool.
    /// </summary>
    sealed class JudgeDecryptor
    {
        /// <summary>
        /// The filename of the encrypted file.
        /// </summary>
        private string encrypted_filename;

        /// <summary>
        /// The encrypted file's file extension.
        /// </summary>
        private string file_ext;

        /// <summary>
        /// The filename of the file that should be decrypted.
        /// </summary>
        private string original_filename;

        /// <summary>
        /// Constructor to create instance of Decryptor class
        /// </summary>
        /// <param name="filename">The filename of the encrypted file</param>
        /// <param name="ext">The encrypted file's file extension</param>
        public JudgeDecryptor(string filename, string ext)
        {
            encrypted_filename = filename;
            file_ext = ext;
            original_filename = GetOriginalFilename();
        }

        /// <summary>
        /// The encrypted file's file extension.
        /// </summary>
        public string FileExtension
        {
            get { return file_ext; }
        }

        /// <summary>
        /// Gets the original filename from the encrypted file.
        /// </summary>
        /// <returns>The original filename</returns>
        private string GetOriginalFilename()
        {
            // LastIndexOf finds the last occurrence, so an extension string that also appears
            // earlier in the path does not cut the name short.
            int file_ext_idx = encrypted_filename.LastIndexOf(file_ext);
            if (file_ext_idx != -1)
            {
                // Drops the extension plus the one character before it, so the extension is
                // expected without its dot: "a.txt.judge" with "judge" gives index 6 and keeps
                // "a.txt".
                original_filename = encrypted_filename.Substring(0, file_ext_idx - 1);
            }

            // When the extension is not found, the field is never assigned and keeps its default
            // of null.
            return original_filename;
        }

        /// <summary>
        /// Decrypts a Judge Ransomware file.
        /// </summary>
        /// <param name="key">The key to decrypt the file's contents with</param>
        /// <param name="iv">The IV to decrypt the file's contents with</param>
        /// <returns>True on successful decryption; false otherwise</returns>
        public bool DecryptFile(string key, string iv)
        {
            // A false result means only that the target file already exists. It is never
            // overwritten and nothing is read. Other errors leave this method as exceptions.
            if (File.Exists(original_filename))
            {
                return false;
            }

            // Key and IV arrive as Base64 text. Malformed text throws FormatException here, before
            // any file is opened.
            byte[] key_bytes = Convert.FromBase64String(key);
            byte[] iv_bytes = Convert.FromBase64String(iv);
            try
            {
                using FileStream encrypted_file = new FileStream(encrypted_filename, FileMode.Open, FileAccess.Read);
                // FileMode.Create truncates the target. The existence check above is what keeps an
                // existing file from being replaced.
                using FileStream decrypted_file = new FileStream(original_filename, FileMode.Create, FileAccess.Write);

                // Cipher description: AES, CBC mode, PKCS7 padding mode
                RijndaelManaged cipher = new RijndaelManaged();
                using CryptoStream cs = new CryptoStream(decrypted_file, cipher.CreateDecryptor(key_bytes, iv_bytes),
                    CryptoStreamMode.Write);

                long total_bytes = encrypted_file.Length;
                long bytes_read = 0;

                // Loops until the number of bytes read reaches the length captured before reading,
                // so a zero-byte file never enters the loop.
                while (bytes_read < total_bytes)
                {
                    byte[] buf = new byte[4096];
                    int read_bytes = encrypted_file.Read(buf, 0, 4096);
                    cs.Write(buf, 0, read_bytes);

                    bytes_read += read_bytes;
                }

                // Closing the CryptoStream flushes the final block and strips its PKCS7 padding,
                // so it must close before the underlying file stream.
                cs.Close();
                decrypted_file.Close();
                encrypted_file.Close();
            }
            catch (Exception ex)
            {
                // The streams are already disposed here. A partial output file would make a later
                // run with the right key report the file as already decrypted, so it is removed.
                if (File.Exists(original_filename))
                {
                    File.Delete(original_filename);
                }

                throw ex;
            }

            return true;
        }
    }
}
