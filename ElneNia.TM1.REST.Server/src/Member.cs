/*
 * Links a member's name, unique name, ordinal and type to the element it stands for. All values
 * are fixed at construction; the parameterless constructor leaves each one at its default, with
 * Element null.
 */
using Newtonsoft.Json.Linq;
using ElneNia.TM1.REST.Server.Classes;

namespace ElneNia.TM1.REST.Server
{
    public class Member : IMember
    {
        public Member(string name, string uniqueName, int ordinal, MemberType type, IElement element)
        {
            Name = name;
            Ordinal = ordinal;
            Type = type;
            UniqueName = uniqueName;
            Element = element;
        }

        public Member()
        {
        }

        public string Name { get; }
        public int Ordinal { get; }
        public MemberType Type { get; }
        public string UniqueName { get; }

        public IElement Element { get; }
    }
}
