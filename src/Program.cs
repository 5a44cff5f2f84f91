/*
 * Parses command-line flags for a root directory, a file extension, a base64 key and an IV, then
 * walks the directory tree and runs a JudgeDecryptor on each file whose name ends with the
 * extension. It prints one success or failure line per matching file. A help flag prints usage and
 * stops before any other check. If any of the four values is missing, an error is printed and no
 * file is touched.
 */
using System;
using System.IO;

namespace JudgeDecryptor
{
    class Program
    {
        static readonly uint MAJOR_VER = 1;
        static readonly uint MINOR_VER = 0;

        /// <summary>
        /// Displays usage on the command line
        /// </summary>
        private static void PrintUsage()
        {
            Console.WriteLine("Judge Ransomware decryptor by Weldebex - v{0}.{1}", MAJOR_VER, MINOR_VER);
            Console.WriteLine("Usage: JudgeDecryptor.exe --root <root_directory> --ext <file_extension>");
            Console.WriteLine("-h,--help\tDisplays this help summary");
            Console.WriteLine("-r,--root\tThe root directory to search files in");
            Console.WriteLine("-e,--ext\tThe extension of encrypted files to search");
            Console.WriteLine("-k,--key\tDecryption key");
            Console.WriteLine("-i,--iv\tDecryption IV");
        }

        /// <summary>
        /// Subdirectories are handled before the files of the current directory, so the deepest
        /// files are decrypted first. Exceptions from DecryptFile, such as bad base64 or a wrong
        /// key, are not caught here and end the whole walk.
        /// </summary>
        private static void DecryptAllFiles(string key, string iv, string root, string file_ext)
        {
            // Recursively enter the directories for decryption
            string[] dirs = Directory.GetDirectories(root);
            foreach (string dir in dirs)
            {
                DecryptAllFiles(key, iv, dir, file_ext);
            }

            // Start decryption of the files in this directory
            string[] files = Directory.GetFiles(root);
            foreach (string file in files)
            {
                // Check if file extensions match
                JudgeDecryptor decryptor = new JudgeDecryptor(file, file_ext);
                // FileExtension is the same file_ext passed in, so this is a plain suffix match:
                // "notes.txt.judge" with extension "judge" passes.
                if (!file.EndsWith(decryptor.FileExtension))
                {
                    continue;
                }

                // Attempt decryption
                if (decryptor.DecryptFile(key, iv))
                {
                    Console.WriteLine("SUCCESS: Decrypted file: {0}", file);
                }
                else
                {
                    // DecryptFile returns false only when the computed original file already
                    // exists, so this line marks a skipped file, not a cipher error.
                    Console.WriteLine("FAILED: Failed to decrypt file: {0}", file);
                }
            }
        }

        static void Main(string[] args)
        {
            string root = "";
            string file_ext = "";

            string key = "";
            string iv = "";

            bool display_usage = false;

            // Each value flag consumes the following argument through ++i. A later repeat of a
            // flag overwrites the earlier value, and unknown arguments are reported without
            // stopping the parse.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].CompareTo("-h") == 0 || args[i].CompareTo("--help") == 0)
                {
                    display_usage = true;
                    continue;
                }

                if (args[i].CompareTo("-e") == 0 || args[i].CompareTo("--ext") == 0)
                {
                    if (i + 1 < args.Length)
                    {
                        file_ext = args[++i];
                        continue;
                    }
                }

                if (args[i].CompareTo("-r") == 0 || args[i].CompareTo("--root") == 0)
                {
                    if (i + 1 < args.Length)
                    {
                        root = args[++i];
                        continue;
                    }
                }

                if (args[i].CompareTo("-k") == 0 || args[i].CompareTo("--key") == 0)
                {
                    if (i + 1 < args.Length)
                    {
                        key = args[++i];
                        continue;
                    }
                }

                if (args[i].CompareTo("-i") == 0 || args[i].CompareTo("--iv") == 0)
                {
                    if (i + 1 < args.Length)
                    {
                        iv = args[++i];
                        continue;
                    }
                }

                // Reached for unrecognised arguments, and also for a value flag given as the last
                // argument with nothing after it.
                Console.WriteLine("ERROR: Invalid argument specified: {0}", args[i]);
            }

            if (display_usage)
            {
                PrintUsage();
                return;
            }

            // Empty strings mark values that were not given. The checks run in this order, so only
            // the first missing value is reported.
            if (root.Length == 0)
            {
                Console.WriteLine("ERROR: Please specify the root directory argument --root!");
                return;
            }

            if (file_ext.Length == 0)
            {
                Console.WriteLine("ERROR: Please specify the file extension argument --ext!");
                return;
            }

            if (key.Length == 0)
            {
                Console.WriteLine("ERROR: Please specify the decryption key argument!");
                return;
            }

            if (iv.Length == 0)
            {
                Console.WriteLine("ERROR: Please specify the decryption IV argument!");
                return;
            }

            DecryptAllFiles(key, iv, root, file_ext);
        }
    }
}
