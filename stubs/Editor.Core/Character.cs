// Stand-in for the outside library Editor.Core: a character's initial record, of which VelmeNo only
// changes the materia slots.
namespace Editor.Core
{
    public class Character
    {
        // 16 slots of 4 bytes: materia id, then AP in 3 bytes, little-endian.
        private const int MateriaOffset = 0x40;

        private readonly int offset;

        internal Character(byte[] exe, int offset)
        {
            this.offset = offset;
            for (var i = 0; i < Materia.Length; i++)
            {
                var slot = offset + MateriaOffset + i * 4;
                Materia[i] = new EquippedMateria(exe[slot], exe[slot + 1] | exe[slot + 2] << 8 | exe[slot + 3] << 16);
            }
        }

        public EquippedMateria[] Materia { get; } = new EquippedMateria[16];

        internal void Write(byte[] exe)
        {
            for (var i = 0; i < Materia.Length; i++)
            {
                var slot = offset + MateriaOffset + i * 4;
                exe[slot] = Materia[i].ID;
                exe[slot + 1] = (byte)Materia[i].AP;
                exe[slot + 2] = (byte)(Materia[i].AP >> 8);
                exe[slot + 3] = (byte)(Materia[i].AP >> 16);
            }
        }
    }
}
