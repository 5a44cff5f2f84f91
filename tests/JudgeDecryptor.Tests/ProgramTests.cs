using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

namespace JudgeDecryptor.Tests
{
    /// <summary>
    /// Runs the program through its entry point on a temporary folder of files that the tests
    /// encrypt themselves. The tests stay in this one class because they redirect Console.
    /// </summary>
    public sealed class ProgramTests : IDisposable
    {
        /// <summary>
        /// The temporary root folder that each test walks.
        /// </summary>
        private readonly string root_dir = Directory.CreateTempSubdirectory("judge-tests-").FullName;

        /// <summary>
        /// The AES key and IV that the test files are encrypted with.
        /// </summary>
        private readonly Aes aes = Aes.Create();

        /// <summary>
        /// Removes the temporary folder and the cipher.
        /// </summary>
        public void Dispose()
        {
            aes.Dispose();
            Directory.Delete(root_dir, true);
        }

        /// <summary>
        /// Encrypts the contents with CBC and PKCS7 into a file under the root folder.
        /// </summary>
        /// <param name="relative_path">The encrypted file's path below the root folder</param>
        /// <param name="contents">The plain contents to encrypt</param>
        private void WriteEncrypted(string relative_path, byte[] contents)
        {
            string path = Path.Combine(root_dir, relative_path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, aes.EncryptCbc(contents, aes.IV, PaddingMode.PKCS7));
        }

        /// <summary>
        /// Runs Program.Main with the arguments and returns what it printed.
        /// </summary>
        /// <param name="args">The command line arguments</param>
        /// <returns>The captured console output</returns>
        private static string Run(params string[] args)
        {
            MethodInfo entry_point = Assembly.Load("JudgeDecryptor").EntryPoint;
            TextWriter original_out = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                entry_point.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(original_out);
            }

            return output.ToString();
        }

        [Fact]
        public void DecryptsMatchingFilesDepthFirstAndNeverOverwrites()
        {
            byte[] memo = "meeting at noon\n"u8.ToArray();
            byte[] data = RandomNumberGenerator.GetBytes(10000);
            byte[] other = "not encrypted"u8.ToArray();
            WriteEncrypted("memo.txt.judge", memo);
            WriteEncrypted(Path.Combine("sub", "deeper", "data.csv.judge"), data);
            string other_path = Path.Combine(root_dir, "notes.txt");
            File.WriteAllBytes(other_path, other);
            string memo_path = Path.Combine(root_dir, "memo.txt");
            string data_path = Path.Combine(root_dir, "sub", "deeper", "data.csv");
            string key = Convert.ToBase64String(aes.Key);
            string iv = Convert.ToBase64String(aes.IV);

            string output = Run("--root", root_dir, "--ext", "judge", "--key", key, "--iv", iv);

            Assert.Equal(memo, File.ReadAllBytes(memo_path));
            Assert.Equal(data, File.ReadAllBytes(data_path));
            Assert.Equal(other, File.ReadAllBytes(other_path));
            int data_line = output.IndexOf("SUCCESS: Decrypted file: " + data_path + ".judge");
            int memo_line = output.IndexOf("SUCCESS: Decrypted file: " + memo_path + ".judge");
            Assert.True(data_line >= 0 && memo_line > data_line, output);
            Assert.DoesNotContain("notes.txt", output);

            File.WriteAllText(memo_path, "kept");
            output = Run("-r", root_dir, "-e", "judge", "-k", key, "-i", iv);

            Assert.Contains("FAILED: Failed to decrypt file: " + memo_path + ".judge", output);
            Assert.Contains("FAILED: Failed to decrypt file: " + data_path + ".judge", output);
            Assert.DoesNotContain("SUCCESS", output);
            Assert.Equal("kept", File.ReadAllText(memo_path));
            Assert.Equal(data, File.ReadAllBytes(data_path));

            string corrupt_path = Path.Combine(root_dir, "corrupt.bin");
            File.WriteAllBytes(corrupt_path + ".judge", RandomNumberGenerator.GetBytes(20));
            Assert.ThrowsAny<Exception>(() => Run("-r", root_dir, "-e", "judge", "-k", key, "-i", iv));
            Assert.False(File.Exists(corrupt_path));
        }

        [Fact]
        public void HelpPrintsUsageAndDecryptsNothing()
        {
            WriteEncrypted("memo.txt.judge", "secret"u8.ToArray());

            string output = Run("--root", root_dir, "--ext", "judge", "--key", Convert.ToBase64String(aes.Key),
                "--iv", Convert.ToBase64String(aes.IV), "--help");

            Assert.Contains("Usage: JudgeDecryptor.exe --root <root_directory> --ext <file_extension>", output);
            Assert.Contains("-k,--key\tDecryption key", output);
            Assert.DoesNotContain("SUCCESS", output);
            Assert.False(File.Exists(Path.Combine(root_dir, "memo.txt")));
        }

        [Fact]
        public void ReportsUnknownArgumentsAndMissingValues()
        {
            WriteEncrypted("memo.txt.judge", "secret"u8.ToArray());

            string output = Run("--bogus", "-r", root_dir, "-e", "judge", "-k", Convert.ToBase64String(aes.Key), "--iv");

            Assert.Equal(
                "ERROR: Invalid argument specified: --bogus" + Environment.NewLine +
                "ERROR: Invalid argument specified: --iv" + Environment.NewLine +
                "ERROR: Please specify the decryption IV argument!" + Environment.NewLine,
                output);
            Assert.False(File.Exists(Path.Combine(root_dir, "memo.txt")));
        }
    }
}
