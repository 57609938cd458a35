// Stand-in for the outside LGP tool lgp.exe: `lgp FOLDER ARCHIVE` writes every file of FOLDER into a
// new LGP archive. It leaves the lookup table zeroed; unlgp reads the table of contents alone.
using System;
using System.IO;
using System.Text;

internal static class Program
{
    private static int Main(string[] args)
    {
        try
        {
            var files = Directory.GetFiles(args[0]);
            using (var writer = new BinaryWriter(File.Create(args[1])))
            {
                writer.Write(Encoding.ASCII.GetBytes("\0\0SQUARESOFT"));
                writer.Write(files.Length);
                // Header, table of contents (27 bytes a file), lookup table and conflict count.
                var offset = 16 + 27 * files.Length + 3600 + 2;
                foreach (var file in files)
                {
                    writer.Write(Name(file));
                    writer.Write((uint)offset);
                    writer.Write((byte)14);
                    writer.Write((ushort)0);
                    offset += 24 + (int)new FileInfo(file).Length;
                }
                writer.Write(new byte[3600]);
                writer.Write((ushort)0);
                foreach (var file in files)
                {
                    var data = File.ReadAllBytes(file);
                    writer.Write(Name(file));
                    writer.Write(data.Length);
                    writer.Write(data);
                }
                writer.Write(Encoding.ASCII.GetBytes("FINAL FANTASY7"));
            }
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    // The name as 20 bytes, padded with 0.
    private static byte[] Name(string file)
    {
        var name = new byte[20];
        Encoding.ASCII.GetBytes(Path.GetFileName(file)).CopyTo(name, 0);
        return name;
    }
}
