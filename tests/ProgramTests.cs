/*
 * Runs the program end to end through its entry point, covering folder repacking and unpacking,
 * detection of archives in a non-default format, .sfd round trips and per-argument error handling.
 * Run captures everything the program prints so the assertions can check its messages.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DGDecrypt.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Created once per test class instance; xUnit builds a new instance for each test, so
        /// tests never see each other's files, and Dispose deletes the folder recursively.
        /// </summary>
        readonly string tmp = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(tmp, true);
        }

        static string Run(params string[] args)
        {
            StringWriter output = new StringWriter();
            TextWriter old = Console.Out;
            Console.SetOut(output);
            try
            {
                // Invokes the program's Main by reflection with "-q" appended to every argument
                // list; restoring Console.Out in finally keeps a throwing run from leaving later
                // output captured.
                typeof(ppDecrypt).Assembly.EntryPoint.Invoke(null, new object[] { args.Append("-q").ToArray() });
            }
            finally
            {
                Console.SetOut(old);
            }
            return output.ToString();
        }

        string MakeFolder()
        {
            string dir = Path.Combine(tmp, "data");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "a.txt"), "first file contents");
            File.WriteAllBytes(Path.Combine(dir, "b.bin"), new byte[] { 0, 1, 2, 255 });
            return dir;
        }

        void AssertUnpacked(string dir)
        {
            Assert.Equal("first file contents", File.ReadAllText(Path.Combine(dir, "a.txt")));
            Assert.Equal(new byte[] { 0, 1, 2, 255 }, File.ReadAllBytes(Path.Combine(dir, "b.bin")));
            // Checking the count as well ensures unpacking produced no extra files.
            Assert.Equal(2, Directory.GetFiles(dir).Length);
        }

        [Fact]
        public void FolderRepacksAndUnpacksToSameFiles()
        {
            string dir = MakeFolder();
            // The trailing separator checks that the archive still lands beside the folder, as
            // data.pp.
            Run(dir + Path.DirectorySeparatorChar);
            Assert.DoesNotContain("first file contents", File.ReadAllText(dir + ".pp"));
            // Moving the folder away makes the unpack recreate data from scratch instead of
            // finding the old files.
            Directory.Move(dir, dir + ".old");

            string output = Run(dir + ".pp");

            Assert.Contains("DG .pp archive", output);
            AssertUnpacked(dir);
        }

        [Fact]
        public void ArchiveOfOtherFormatIsDetectedAndUnpacked()
        {
            string dir = MakeFolder();
            // Packing directly with SB3 produces an archive whose key differs from the one the
            // command-line repack used, so detection must try more than that format.
            ppDecrypt.Repack(dir, ppFormat.SB3);
            Directory.Delete(dir, true);

            string output = Run(dir + ".pp");

            Assert.Contains("Unpacking SB3 .pp archive", output);
            AssertUnpacked(dir);
        }

        [Fact]
        public void SfdDecryptsAndEncryptsBackWithHeaderKeptPlain()
        {
            byte[] header = BitConverter.GetBytes(2485195838287790699UL);
            byte[] body = new byte[100];
            // A fixed seed keeps the body identical on every run.
            new Random(1).NextBytes(body);
            byte[] withHeader = header.Concat(body).ToArray();
            string headed = Path.Combine(tmp, "headed.sfd");
            string plain = Path.Combine(tmp, "plain.sfd");
            File.WriteAllBytes(headed, withHeader);
            File.WriteAllBytes(plain, body);

            // One file starts with the 8-byte header and one does not; the header must pass
            // through unchanged while both bodies change.
            Run(headed, plain);
            byte[] decrypted = File.ReadAllBytes(headed + ".decrypt");
            Assert.Equal(header, decrypted.Take(8));
            Assert.NotEqual(body, decrypted.Skip(8));
            Assert.NotEqual(body, File.ReadAllBytes(plain + ".decrypt"));
            // Deleting the originals proves the second run recreates them from the .decrypt files
            // rather than leaving them in place.
            File.Delete(headed);
            File.Delete(plain);

            Run(headed + ".decrypt", plain + ".decrypt");
            Assert.Equal(withHeader, File.ReadAllBytes(headed));
            Assert.Equal(body, File.ReadAllBytes(plain));
        }

        [Fact]
        public void FailuresPrintMessageLeaveNoOutputAndLaterArgumentsRun()
        {
            string pp = Path.Combine(tmp, "bad.pp");
            string tiny = Path.Combine(tmp, "tiny.pp");
            string sfd = Path.Combine(tmp, "short.sfd");
            string txt = Path.Combine(tmp, "note.txt");
            File.WriteAllText(pp, "not an archive at all");
            // Two bytes is shorter than the four-byte header GetFormat reads, so this file is
            // reported as an unknown format.
            File.WriteAllBytes(tiny, new byte[2]);
            File.WriteAllBytes(sfd, new byte[5]);
            File.WriteAllText(txt, "text");

            // Every argument is still processed after earlier ones fail, which the later
            // assertions on txt and the missing path rely on.
            string output = Run(pp, tiny, sfd, txt, Path.Combine(tmp, "missing"));

            Assert.Contains("bad.pp is not a .pp archive of a known format", output);
            Assert.Contains("tiny.pp is not a .pp archive of a known format", output);
            // No folder means the format check failed before Unpack created its output directory.
            Assert.False(Directory.Exists(Path.Combine(tmp, "bad")));
            Assert.False(File.Exists(sfd + ".decrypt"));
            Assert.Contains("Skipping " + txt, output);
            Assert.Contains("Invalid path or switch: " + Path.Combine(tmp, "missing"), output);
        }
    }
}
