// Stand-in for the outside library Editor.Core: only what VelmeNo calls. It reads the character names
// and Vincent's initial record from the English ff7_en.exe and writes them back.
using System.IO;

namespace Editor.Core
{
    public class EXEeditor
    {
        private const int NamesOffset = 0x5206B8;
        private const int NameLength = 12;
        private const int VincentOffset = 0x520C94;

        private readonly string path;
        private readonly byte[] exe;

        public EXEeditor(string path)
        {
            this.path = path;
            exe = File.ReadAllBytes(path);
            for (var i = 0; i < CharacterNames.Length; i++)
            {
                CharacterNames[i] = new FFText(exe, NamesOffset + i * NameLength, NameLength);
            }
            Vincent = new Character(exe, VincentOffset);
        }

        public FFText[] CharacterNames { get; } = new FFText[10];

        public Character Vincent { get; }

        // null writes back into the file that was read.
        public void WriteEXE(string path)
        {
            for (var i = 0; i < CharacterNames.Length; i++)
            {
                CharacterNames[i].Bytes.CopyTo(exe, NamesOffset + i * NameLength);
            }
            Vincent.Write(exe);
            File.WriteAllBytes(path ?? this.path, exe);
        }
    }
}
