/*
 * Reads and writes .pp archives whose whole content is XORed with a 32-byte key, the SHA-256 hash
 * of a format's name. GetFormat finds a file's format by trying each candidate key on the first
 * four bytes until they decode to Magic. Unpack then decrypts the full file and splits it using a
 * name-and-size table, and Repack builds the same layout from a folder and encrypts it. XOR is its
 * own inverse, so DecryptFile serves both directions, and a Repack followed by an Unpack with the
 * same format gives back the original files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DGDecrypt
{
    public static class ppDecrypt
    {
        /// <summary>
        /// First Int32 of every decrypted archive; GetFormat tests candidate keys against it, while
        /// Unpack reads past it without checking.
        /// </summary>
        const int Magic = 0x41505050;

        public static List<ppFormat> DefaultFormatOrder()
        {
            // The list keeps the order Enum.GetValues returns, and GetFormat tries keys in that
            // order, so an earlier format wins if two keys ever decode a header the same way.
            List<ppFormat> order = new List<ppFormat>(Enum.GetValues<ppFormat>());
            order.Remove(ppFormat.Unknown);
            // DG_SFD is the .sfd cipher, not an archive format
            order.Remove(ppFormat.DG_SFD);
            return order;
        }

        public static byte[] DecryptFile(byte[] data, ppFormat format)
        {
            // The key repeats every 32 bytes, so data index 32 is XORed with key[0] again; passing
            // the result through with the same format restores the input.
            byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes(format.ToString()));
            byte[] result = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                result[i] = (byte)(data[i] ^ key[i % key.Length]);
            }
            return result;
        }

        public static ppFormat GetFormat(string path, List<ppFormat> order)
        {
            byte[] head = new byte[4];
            using (FileStream fs = File.OpenRead(path))
            {
                if (fs.ReadAtLeast(head, head.Length, false) < head.Length)
                {
                    return ppFormat.Unknown;
                }
            }

            foreach (ppFormat format in order)
            {
                // Decrypting only the four header bytes matches the start of a whole-file decrypt,
                // because the key is aligned from offset zero.
                if (BitConverter.ToInt32(DecryptFile(head, format), 0) == Magic)
                {
                    return format;
                }
            }
            return ppFormat.Unknown;
        }

        public static void Unpack(string path, ppFormat format)
        {
            if (format == ppFormat.Unknown)
            {
                throw new InvalidDataException(path + " is not a .pp archive of a known format");
            }

            // For "x/game.pp" the files go to "x/game".
            string dir = Path.ChangeExtension(path, null);
            Console.WriteLine("Unpacking " + format + " .pp archive to " + dir);
            Directory.CreateDirectory(dir);

            using (BinaryReader br = new BinaryReader(new MemoryStream(DecryptFile(File.ReadAllBytes(path), format))))
            {
                br.ReadInt32();
                int count = br.ReadInt32();
                string[] names = new string[count];
                int[] sizes = new int[count];
                // The layout holds a table of every name and size, followed by all file bodies
                // back to back in table order, so no body is read until the table is complete.
                for (int i = 0; i < count; i++)
                {
                    names[i] = br.ReadString();
                    sizes[i] = br.ReadInt32();
                }
                for (int i = 0; i < count; i++)
                {
                    Console.WriteLine("  " + names[i]);
                    // Names come from the archive and are joined under dir as relative paths.
                    File.WriteAllBytes(Path.Combine(dir, names[i]), br.ReadBytes(sizes[i]));
                }
            }
        }

        public static void Repack(string dir, ppFormat format)
        {
            // A trailing separator would put the archive inside the folder as ".pp"
            string dest = Path.TrimEndingDirectorySeparator(dir) + ".pp";
            Console.WriteLine("Repacking " + format + " .pp archive to " + dest);

            // Only files directly in dir are packed; subfolders are ignored.
            string[] files = Directory.GetFiles(dir);
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    bw.Write(Magic);
                    bw.Write(files.Length);
                    foreach (string file in files)
                    {
                        bw.Write(Path.GetFileName(file));
                        // The size is written ahead of the body, so it must match the byte count
                        // that ReadAllBytes produces later.
                        bw.Write((int)new FileInfo(file).Length);
                    }
                    foreach (string file in files)
                    {
                        Console.WriteLine("  " + Path.GetFileName(file));
                        bw.Write(File.ReadAllBytes(file));
                    }
                }
                // Encrypts by calling DecryptFile, since the XOR is symmetric.
                File.WriteAllBytes(dest, DecryptFile(ms.ToArray(), format));
            }
        }
    }
}
