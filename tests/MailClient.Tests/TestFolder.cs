using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MailClient.Tests
{
    /// <summary>
    /// MessageTool.GetPath() and DataBase's dbkey.bin keep the current directory of their first use,
    /// so every test class enters this one temporary folder before it touches the product's code.
    /// </summary>
    public static class TestFolder
    {
        /// <summary>
        /// The first access to any member creates a fresh folder and moves the process's current
        /// directory into it. Earlier runs' databases, keys and messages therefore never leak in.
        /// </summary>
        public static readonly string Path = Enter();

        private static string Enter()
        {
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MailClient.Tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            // The current directory is process-wide, which is why test parallelization is disabled
            // for the assembly.
            Environment.CurrentDirectory = path;
            return path;
        }

        /// <summary>A file of the test folder with the given content.</summary>
        public static string File(string name, string content)
        {
            string path = System.IO.Path.Combine(Path, name);
            System.IO.File.WriteAllText(path, content);
            return path;
        }
    }
}
