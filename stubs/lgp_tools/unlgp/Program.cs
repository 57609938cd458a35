// Stand-in for the outside LGP tool unlgp.exe: `unlgp ARCHIVE` writes every file of the LGP archive
// into the current directory. It reads the table of contents and each file's data entry.
using System;
using System.IO;
using System.Text;

internal static class Program
{
    private static int Main(string[] args)
    {
        try
        {
            using (var reader = new BinaryReader(File.OpenRead(args[0])))
            {
                // Creator field: two 0 bytes, then "SQUARESOFT".
                if (Encoding.ASCII.GetString(reader.ReadBytes(12)) != "\0\0SQUARESOFT")
                {
                    throw new InvalidDataException(args[0] + " is not an LGP archive.");
                }
                var count = reader.ReadInt32();
                var offsets = new uint[count];
                for (var i = 0; i < count; i++)
                {
                    reader.ReadBytes(20);
                    offsets[i] = reader.ReadUInt32();
                    reader.ReadBytes(3);
                }
                foreach (var offset in offsets)
                {
                    reader.BaseStream.Seek(offset, SeekOrigin.Begin);
                    var name = Encoding.ASCII.GetString(reader.ReadBytes(20)).TrimEnd('\0');
                    File.WriteAllBytes(name, reader.ReadBytes(reader.ReadInt32()));
                }
            }
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}
