/*
 * Console tool that handles each command-line argument in order. Directories are repacked as DG
 * archives. .pp files are unpacked using a format chosen by ppDecrypt.GetFormat. .sfd files pass
 * through the DG_SFD transform to a .sfd.decrypt copy, and back again. File operations catch
 * exceptions and print the message, so one bad file does not stop the rest; directory repacking
 * has no such guard. The -q switch only clears the final exit prompt, so it works in any position.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DGDecrypt
{
    class Program
    {
        const string version = "DGDecrypt v2.0";

        static void Main(string[] args)
        {
            Console.WriteLine(version);
            Console.WriteLine();
            Console.WriteLine("Drag-n-drop:");
            Console.WriteLine("  .pp files to unpack");
            Console.WriteLine("  folders to repack");
            Console.WriteLine("  .sfd to decrypt");
            Console.WriteLine("  .sfd.decrypt to encrypt");
            Console.WriteLine();
            Console.WriteLine("Switch: '-q' for no prompt to exit");
            Console.WriteLine();
            Console.WriteLine();

            bool prompt = true;

            // Built once and reused for every .pp argument.
            List<ppFormat> defaultFormatOrder = ppDecrypt.DefaultFormatOrder();

            foreach (string arg in args)
            {
                // Lowercasing makes the switch case-insensitive, so -Q also works.
                if (arg.ToLower() == "-q")
                {
                    prompt = false;
                }
                else if (Directory.Exists(arg))
                {
                    // Repack if directory is specified
                    DirectoryInfo di = new DirectoryInfo(arg);
                    // Repacking always targets the DG format whatever the folder came from, and an
                    // exception here is not caught, so it ends the whole run.
                    ppDecrypt.Repack(di.FullName, ppFormat.DG);
                }
                else if (File.Exists(arg))
                {
                    FileInfo fi = new FileInfo(arg);

                    // Special case to decrypt/encrypt Digital Gensou .sfd files
                    if (fi.Name.EndsWith(".sfd", StringComparison.InvariantCultureIgnoreCase))
                    {
                        try
                        {
                            string dest = fi.FullName + ".decrypt";
                            Console.WriteLine("Decrypting DG .sfd file to " + dest);
                            SFDDecrypt(fi.FullName, dest);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                        }
                        Console.WriteLine();
                    }
                    else if (fi.Name.EndsWith(".sfd.decrypt", StringComparison.InvariantCultureIgnoreCase))
                    {
                        try
                        {
                            // Drops the trailing .decrypt, so game.sfd.decrypt is written back to
                            // game.sfd, overwriting any existing file there.
                            string dest = fi.FullName.Substring(0, fi.FullName.Length - ".decrypt".Length);
                            Console.WriteLine("Encrypting DG .sfd file to " + dest);
                            SFDDecrypt(fi.FullName, dest);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                        }
                        Console.WriteLine();
                    }
                    else if (fi.Name.EndsWith(".pp", StringComparison.InvariantCultureIgnoreCase))
                    {
                        try
                        {
                            ppDecrypt.Unpack(fi.FullName, ppDecrypt.GetFormat(arg, defaultFormatOrder));
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                        }
                        Console.WriteLine();
                        Console.WriteLine();
                    }
                    else
                    {
                        Console.WriteLine("Skipping " + arg);
                        Console.WriteLine();
                    }
                }
                else
                {
                    Console.WriteLine("Invalid path or switch: " + arg);
                    Console.WriteLine();
                }
            }

            if (prompt)
            {
                Console.WriteLine();
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey(true);
            }
        }

        /// <summary>
        /// Marker compared against the first eight bytes of an .sfd file, read as a ulong.
        /// </summary>
        static ulong SFDHeader = 2485195838287790699;

        /// <summary>
        /// Reads all of path, applies ppDecrypt.DecryptFile with DG_SFD, and writes the result to
        /// dest; Main calls it for both directions. When the marker is present it is written back
        /// unchanged and only the bytes after it are transformed. A file shorter than eight bytes
        /// makes BitConverter throw before dest is created.
        /// </summary>
        static void SFDDecrypt(string path, string dest)
        {
            using (BinaryReader br = new BinaryReader(File.OpenRead(path)))
            {
                byte[] file = br.ReadBytes((int)(br.BaseStream.Length));
                bool hasHeader = BitConverter.ToUInt64(file, 0) == SFDHeader;
                using (BinaryWriter bw = new BinaryWriter(File.Create(dest)))
                {
                    if (hasHeader)
                    {
                        byte[] body = new byte[file.Length - 8];
                        Array.Copy(file, 8, body, 0, body.Length);
                        bw.Write(SFDHeader);
                        bw.Write(ppDecrypt.DecryptFile(body, ppFormat.DG_SFD));
                    }
                    else
                    {
                        bw.Write(ppDecrypt.DecryptFile(file, ppFormat.DG_SFD));
                    }
                }
            }
        }
    }
}
