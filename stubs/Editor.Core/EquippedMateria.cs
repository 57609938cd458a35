// Stand-in for the outside library Editor.Core: one materia slot of a character.
namespace Editor.Core
{
    public class EquippedMateria
    {
        public EquippedMateria(byte id, int ap)
        {
            ID = id;
            AP = ap;
        }

        public byte ID { get; }

        public int AP { get; }
    }
}
